/*
 * Checks that an object stream reader keeps going after a Message handler throws. One client
 * writes two messages into a memory buffer. A second client reads that buffer back. The test
 * expects the exception to arrive through Error exactly once, message 2 still to be delivered, and
 * a null message to mark the end of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using gardeVik.Common;
using Xunit;

namespace gardeVik.Tests.Database
{
    public class ObjectStreamTests
    {
        [Fact]
        public void RaisesHandlerExceptionsAsErrorsAndKeepsReadingToTheEnd()
        {
            MemoryStream frames = new MemoryStream();
            // The writer's input is Stream.Null, so it has nothing to read and only fills the
            // buffer with frames.
            ObjectStreamClient<Message> writer = new ObjectStreamClient<Message>(Stream.Null, frames, null);
            writer.PushMessage(new Message { Id = 1, Data = "fails" });
            writer.PushMessage(new Message { Id = 2, Data = "passes" });
            // Rewinds the buffer so the reader starts at the first frame; left at the end, the
            // reader would hit end of stream at once and see neither message.
            frames.Position = 0;

            List<Message> received = new List<Message>();
            List<Exception> errors = new List<Exception>();
            ManualResetEventSlim ended = new ManualResetEventSlim();
            ObjectStreamClient<Message> reader = new ObjectStreamClient<Message>(frames, Stream.Null, null);
            reader.Error += errors.Add;
            reader.Message += (connection, message) =>
            {
                received.Add(message);
                // A null message is how the reader reports that its input ended, so this is the
                // point where every frame has been delivered.
                if (message == null)
                {
                    ended.Set();
                }
                else if (message.Id == 1)
                {
                    // Throws only for the first message; the assertions below expect that failure
                    // to reach Error and message 2 to be delivered anyway.
                    throw new InvalidOperationException("handler failed");
                }
            };
            reader.Start();

            // The ten second bound makes a stalled reader fail the test instead of hanging it.
            Assert.True(ended.Wait(10000));
            // The order checks that delivery kept the frame order and that the end marker came
            // last.
            Assert.Equal(new int?[] { 1, 2, null }, received.ConvertAll(m => m?.Id));
            Assert.Equal("handler failed", Assert.Single(errors).Message);
        }
    }
}
