/*
 * Tests what members send each other after JoinPair: chat messages, an info request answered by a
 * packet processor, a hand-built game-state packet and a ping test. Every test waits on the game
 * loop with RunUntil and checks the result on the game thread. A send before joining is expected
 * to be refused with a logged message and no exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class MessagingTests
    {
        [Fact]
        public void ChatArrivesUnderTheSendersName()
        {
            GameThread.Run(game =>
            {
                var gameThread = Thread.CurrentThread;
                var early = new MulticastClient(game);
                // The client is never joined, so the send only adds a refusal to its own Messages.
                early.SendMessage("too early");
                Assert.Equal("Message was not sent since you are not joined to the group", early.Messages.Last().Text);

                var pair = game.JoinPair("224.64.32.40", 47040);
                Message received = null;
                Thread receivedOn = null;
                // The handler is added after JoinPair, so the join notices already in Messages are
                // not captured, and the last addition seen wins.
                pair[1].Messages.CollectionChanged += (sender, e) =>
                {
                    received = (Message)e.NewItems[0];
                    receivedOn = Thread.CurrentThread;
                };
                pair[0].SendMessage("hello bob");
                game.RunUntil(() => received != null);

                Assert.Equal("hello bob", received.Text);
                Assert.Equal("alice", received.Sender);
                // The message is added on the game thread, not on a socket thread.
                Assert.Same(gameThread, receivedOn);
            });
        }

        [Fact]
        public void InfoRequestIsAnsweredByAPacketProcessor()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.50", 47050);
                MulticastClient alice = pair[0], bob = pair[1];
                // The processor skips packets of other types and packets carrying bob's own ID.
                bob.AddUniquePacketProcessor(packet =>
                {
                    if (packet.Type != PacketType.InfoRequest || packet.SenderID == bob.MyID)
                    {
                        return false;
                    }
                    // The request text is read from HeaderLength for ContentSize bytes, which
                    // gives "score". GetSender gives the requesting member, so the reply is "42
                    // from alice", and alice builds "score=42 from alice".
                    bob.SendInfoResponse(packet.GetText(RawPacket.HeaderLength, packet.ContentSize), "42 from " + bob.GetSender(packet).Name);
                    return true;
                });
                string answer = null;
                alice.AddPacketProcessor(packet =>
                {
                    if (packet.Type != PacketType.InfoResponse || packet.SenderID == alice.MyID)
                    {
                        return false;
                    }
                    var response = new InfoResponsePacket(packet.Data);
                    answer = response.Request + "=" + response.Response;
                    return true;
                });

                alice.SendInfoRequest("score");
                game.RunUntil(() => answer != null);

                Assert.Equal("score=42 from alice", answer);
            });
        }

        [Fact]
        public void GameStatePacketValuesArriveAtTheOtherMember()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.60", 47060);
                string received = null;
                pair[1].AddPacketProcessor(packet =>
                {
                    if (packet.Type != PacketType.GameState)
                    {
                        return false;
                    }
                    // The offsets match the SetSingle and SetInt32 calls below.
                    received = packet.GetSingle(6) + " " + packet.GetInt32(10) + " " + pair[1].GetMemberLocked(packet.SenderID).Name;
                    return true;
                });

                var state = new RawPacket(PacketType.GameState, pair[0].MyID);
                state.SetSingle(2.5f, 6);
                state.SetInt32(-7, 10);
                // The content is 8 bytes: the four-byte float at 6 and the four-byte int at 10.
                state.ContentSize = 8;
                pair[0].Send(state);
                game.RunUntil(() => received != null);

                Assert.Equal("2.5 -7 alice", received);
            });
        }

        [Fact]
        public void PingTestLogsEveryAnsweredPing()
        {
            GameThread.Run(game =>
            {
                // Deleting the old log means File.Exists only becomes true for this run's log.
                File.Delete("pingtest.log");
                var pair = game.JoinPair("224.64.32.70", 47070);

                pair[0].PingTest();
                game.RunUntil(() => File.Exists("pingtest.log"));

                var log = File.ReadAllText("pingtest.log");
                // All 128 pings are sent and answered with none lost, and the log also holds a
                // maximum.
                Assert.Contains("sent=128, rcv=128, lost=0", log);
                Assert.Contains("max=", log);
            });
        }
    }
}
