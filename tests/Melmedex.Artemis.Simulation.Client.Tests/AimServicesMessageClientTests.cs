/*
 * Checks how AimServicesMessageClient matches incoming status messages to waits registered per
 * transaction id, and how AsyncAutoResetEvent treats waits that time out. Each test builds its own
 * client and registers its waits before feeding in messages. Messages are fed straight into
 * OnSessionMessageReceived and OnSimulationMessageReceived, with no connection involved.
 */
using System;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;
using Melmedex.Artemis.Simulation.Client.Util;
using Xunit;

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    public class AimServicesMessageClientTests
    {
        /// <summary>
        /// Builds a status message whose only text is the status name, so one helper can produce
        /// progress and final messages for any transaction.
        /// </summary>
        private static StatusMessage Status(Guid transactionId, MessageType status)
        {
            return new StatusMessage { TransactionId = transactionId, Status = status, Messages = new[] { status.ToString() } };
        }

        [Fact]
        public void AWaitIsReleasedByTheFinalStatusOfItsTransactionOnly()
        {
            using var client = new AimServicesMessageClient();
            var completed = Guid.NewGuid();
            var failed = Guid.NewGuid();
            var completedWait = client.RegisterForWait(completed);
            var failedWait = client.RegisterForWait(failed);

            // Two messages that must not release completedWait come first: a Progress for its own
            // id, then a Completed for an unrelated id. Only the third message, its own Completed,
            // should release it.
            client.OnSessionMessageReceived(Status(completed, MessageType.Progress));
            client.OnSessionMessageReceived(Status(Guid.NewGuid(), MessageType.Completed));
            client.OnSessionMessageReceived(Status(completed, MessageType.Completed));
            // Failed counts as a final status too, and it arrives on the simulation channel rather
            // than the session channel.
            client.OnSimulationMessageReceived(Status(failed, MessageType.Failed));

            Assert.True(completedWait.WaitOne(5000));
            Assert.True(failedWait.WaitOne(5000));
            // a progress status would have released the wait with itself
            Assert.Equal(MessageType.Completed, completedWait.StatusMessage.Status);
            Assert.Equal(MessageType.Failed, failedWait.StatusMessage.Status);
            // Both transactions received a final status, so no registered wait is left open.
            Assert.False(client.WaitingForJobs);
        }

        [Fact]
        public void RefreshReleasesTheWaitsOfJobsNoLongerRunning()
        {
            using var client = new AimServicesMessageClient();
            var running = Guid.NewGuid();
            var lost = Guid.NewGuid();
            client.RegisterForWait(running);
            var lostWait = client.RegisterForWait(lost);

            // Only running is still listed, so the wait for lost is released with no status
            // message, while running keeps WaitingForJobs true.
            client.RefreshWaitingJobs(new[] { running });

            Assert.True(lostWait.WaitOne(5000));
            Assert.Null(lostWait.StatusMessage);
            Assert.True(client.WaitingForJobs);
        }
    
        [Fact]
        public async Task AWaitThatTimedOutLeavesTheNextSignalToTheNextWait()
        {
            var signal = new AsyncAutoResetEvent(false);

            // Two waits time out first, one sync and one async. The single Set below must still be
            // there for the third wait, which shows that the timed-out waits did not consume it.
            Assert.False(signal.WaitOne(10));
            Assert.False(await signal.WaitOneAsync(10));
            signal.Set();

            Assert.True(signal.WaitOne(1000));
        }
    }
}
