/*
 * Records a stream's frames to a file and plays them back in a loop. Frames are gathered in a
 * 15-slot buffer and written with BinaryFormatter as one array per batch. Replay reads a batch,
 * hands its frames out one at a time, and seeks to the start of the file once the last batch is
 * used. InitPlaybackFile must run before RecordFrame or ReadNextRecordedFrame, since it opens the
 * file and resets the batch position that both share.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MocKinect.Proxies
{
    /// <summary>
    /// Writes one stream's frames to its record file and reads them back, in batches; the image
    /// and skeleton stream proxies convert their frames to and from TSerialisableFrame.
    /// </summary>
    public abstract class RecordingProxy<TSerialisableFrame> : BaseProxy where TSerialisableFrame : class
    {
        const int FramesPerBatch = 15;

        protected RecordingProxy(KinectRuntimeProxy mocKinectRuntime)
            : base(mocKinectRuntime)
        {
        }

        /// <summary>
        /// Names the stream's record file, record.{RecordName}.
        /// </summary>
        protected abstract String RecordName { get; }

        private int serializedFramesBufferIndex = 0;
        private TSerialisableFrame[] serializedFramesBuffer = new TSerialisableFrame[FramesPerBatch];
        /// <summary>
        /// The tests expect a record holding another type, such as a List&lt;Int32&gt;, to throw
        /// SerializationException on its first read.
        /// </summary>
        private BinaryFormatter binaryFormatter = new BinaryFormatter { Binder = new ReplaySerializationBinder() };

        private FileStream fileStream;

        /// <summary>
        /// Only a default; InitPlaybackFile replaces it with record.{RecordName} before any file is
        /// opened.
        /// </summary>
        private string recordFilename = Path.Combine(Environment.CurrentDirectory, "record.replay");
		public string RecordFilename
		{
			get { return recordFilename; }
			set { recordFilename = value; }
		}


        internal virtual void InitPlaybackFile(MocKinectMode mockMode)
        {
            RecordFilename = Path.Combine(Environment.CurrentDirectory, "record." + RecordName);
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
            if (mockMode == MocKinectMode.Replay || mockMode == MocKinectMode.Record)
            {
                // Replay opens an existing file and throws FileNotFoundException if it is missing,
                // while Record creates the file or truncates it. Any other mode leaves the file
                // closed.
                fileStream = new FileStream(RecordFilename, mockMode == MocKinectMode.Replay ? FileMode.Open : FileMode.Create);

                // Start with fresh buffer
                serializedFramesBufferIndex = 0;
            }
        }

        protected void RecordFrame(TSerialisableFrame frame)
        {
            serializedFramesBuffer[serializedFramesBufferIndex] = frame;

            serializedFramesBufferIndex++;
            if (serializedFramesBufferIndex == serializedFramesBuffer.Length)
            {
                // Only full batches reach the file, each as a whole 15-element array; the frames
                // of an unfinished batch stay in the buffer.
                binaryFormatter.Serialize(fileStream, serializedFramesBuffer);
                serializedFramesBufferIndex = 0;
            }
        }

        private TSerialisableFrame currentFrame;
        private bool DeserializeFrame(int MillisecondsWait)
        {
            // A frame read but not yet handed out is kept, so the next read returns it instead of
            // advancing.
            if (currentFrame == null)
            {
                if (serializedFramesBufferIndex == 0)
                {
                    // This is what makes replay loop. With a 30-frame record, the 31st read finds
                    // the index at 0 and the file at its end, so it seeks back and reads the first
                    // batch again.
                    if (fileStream.Position == fileStream.Length)
                        fileStream.Seek(0, SeekOrigin.Begin);

                    serializedFramesBuffer = (TSerialisableFrame[])binaryFormatter.Deserialize(fileStream);
                }

                currentFrame = serializedFramesBuffer[serializedFramesBufferIndex];
                serializedFramesBufferIndex++;

                if (serializedFramesBufferIndex == serializedFramesBuffer.Length)
                    serializedFramesBufferIndex = 0;
            }
            return true;
        }

        protected TSerialisableFrame ReadNextRecordedFrame(int MillisecondsWait)
        {
            TSerialisableFrame frame = null;

            if (DeserializeFrame(MillisecondsWait))
            {
                frame = currentFrame;

                currentFrame = null;// Indicates we're waiting for new frame
            }

            return frame;
        }
    }
}
