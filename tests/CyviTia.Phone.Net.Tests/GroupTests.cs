/*
 * Tests joining and leaving a multicast group, each test with its own address and port. The tests
 * check address validation, the ID each member gets, the presence list each member sees, the log
 * lines for a repeated join or leave, and how a socket that cannot bind is reported.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class GroupTests
    {
        [Fact]
        public void ValidateIPAcceptsOnlyMulticastAddresses()
        {
            // A multicast address passes, a loopback address is rejected, and an octet of 256 is
            // rejected even though the address starts with 224.
            Assert.True(MulticastClient.ValidateIP("239.255.0.1"));
            Assert.False(MulticastClient.ValidateIP("127.0.0.1"));
            Assert.False(MulticastClient.ValidateIP("224.1.2.256"));
        }

        [Fact]
        public void JoinRegistersNextIdAndBothSeeEachOther()
        {
            GameThread.Run(game =>
            {
                var alice = game.Join("alice", "224.64.32.10", 47010);
                bool joined = false;
                var bob = new MulticastClient(game) { ClientName = "bob" };
                // The handler is added before JoinGroup, so it captures the join becoming true.
                bob.GroupMembershipChanged += (client, inGroup) => joined = inGroup;
                bob.JoinGroup("224.64.32.10", 47010);
                // What socket threads log reaches Messages on the game's next frame.
                game.RunUntil(() => joined && alice.Presence.Count == 2 && bob.Presence.Count == 2 && alice.Messages.Any(m => m.Text.StartsWith("bob (2) joined")));

                // The first member gets ID 1 and the next one gets ID 2.
                Assert.Equal(1, alice.MyID);
                Assert.Equal(2, bob.MyID);
                Assert.Equal(new[] { "alice", "bob" }, alice.Presence.OrderBy(m => m.ID).Select(m => m.Name));
                Assert.Equal(new[] { "alice", "bob" }, bob.Presence.OrderBy(m => m.ID).Select(m => m.Name));
                Assert.Contains(alice.Messages, m => m.Text.StartsWith("bob (2) joined"));

                // A second join while already joined does not throw, and it only logs "Already
                // joined".
                bob.JoinGroup("224.64.32.10", 47010);
                Assert.Equal("Already joined", bob.Messages.Last().Text);
            });
        }

        [Fact]
        public void JoinRefusesABadAddressAndReportsASocketThatCannotBeSetUp()
        {
            GameThread.Run(game =>
            {
                var client = new MulticastClient(game);
                // A non-multicast address throws at once, before any socket is set up.
                Assert.Throws<ArgumentException>(() => client.JoinGroup("127.0.0.1", 47020));

                // Holding the port exclusively makes the client's own bind fail.
                using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                {
                    holder.Bind(new IPEndPoint(IPAddress.Any, 47020));
                    Exception failure = null;
                    client.InitializationFailed += e => failure = e;
                    client.JoinGroup("224.64.32.20", 47020);
                    // The failure comes through InitializationFailed rather than as a thrown
                    // exception, and it is already set when JoinGroup returns, so the event is
                    // raised inside the call.
                    Assert.IsType<SocketException>(failure);
                    Assert.False(client.Ready);
                }
            });
        }

        [Fact]
        public void LeaveDropsTheMemberFromTheOthers()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.30", 47030);
                bool? inGroup = null;
                // The handler is added after the pair has joined, so it only captures the leave,
                // which is expected to report false.
                pair[1].GroupMembershipChanged += (client, joined) => inGroup = joined;

                pair[1].LeaveGroup();
                game.RunUntil(() => pair[0].Presence.Count == 1);

                Assert.Equal("alice", pair[0].Presence.Single().Name);
                Assert.False(inGroup);
                // Leaving a second time does not throw, and it only logs a message.
                pair[1].LeaveGroup();
                Assert.Equal("You are not a member a group.", pair[1].Messages.Last().Text);
            });
        }
    }
}
