/*
 * Tests file transfer between two joined clients and the parts it uses. UploadFile and direct
 * Upload objects are checked with their progress, finish results and cached copy. An upload with
 * no other member and an aborted upload are also covered. PacketPool borrowing, UDPWindow slicing
 * and the SpinLock are tested on their own, without a game.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class TransferTests
    {
        [Fact]
        public void UploadedFileIsDownloadedAndCached()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.80", 47080);
                // 2 * 8 * 502 is 8032 bytes, two windows of eight 502-byte slices as UDPWindow
                // counts them, and the extra 1000 bytes make a partial third window.
                var content = new byte[2 * 8 * 502 + 1000];
                new Random().NextBytes(content);
                var name = "map-" + Guid.NewGuid() + ".bin";
                Download download = null;
                GroupMember sender = null;
                int progress = 0;
                bool? finished = null;
                pair[1].DownloadCreated += (created, member) =>
                {
                    download = created;
                    sender = member;
                    created.ProgressChanged += (transfer, actual, of) => progress = actual;
                    created.OpertionFinished += (transfer, success) => finished = success;
                };

                // The folder part "maps/" is expected to be dropped from the downloaded file's
                // name.
                pair[0].UploadFile(new MemoryStream(content), "maps/" + name);
                game.RunUntil(() => finished != null, 30);

                Assert.True(finished);
                Assert.Equal(name, download.FileName);
                Assert.Equal("alice", sender.Name);
                // The last progress report equals the full length.
                Assert.Equal(content.Length, progress);
                FileManager.Instance.ReleaseResources();
                var cached = FileManager.Instance.Single(f => f.Name == name);
                Assert.Equal((uint)content.Length, cached.Length);
                // The cached copy is polled because ReadAll returns an empty array while the file
                // can still not be read.
                game.RunUntil(() => ReadAll(cached).SequenceEqual(content), 5);
            });
        }

        [Fact]
        public void FilesOfOneAndTwoWindowsSentInTurnFinishTrueOnBothSides()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.110", 47110);
                // 300 bytes fit in one window, and 8032 bytes fill exactly two windows.
                foreach (var size in new[] { 300, 2 * 8 * 502 })
                {
                    bool? uploaded = null, downloaded = null;
                    // The handler is added and removed in each round, so a later download does not
                    // set an earlier round's flag.
                    Action<Download, GroupMember> created = (download, member) =>
                        download.OpertionFinished += (transfer, success) => downloaded = success;
                    pair[1].DownloadCreated += created;
                    var content = new byte[size];
                    new Random().NextBytes(content);
                    var upload = new Upload(pair[0], content, "turn-" + Guid.NewGuid() + ".bin", 8, 512, 30);
                    upload.OpertionFinished += (transfer, success) => uploaded = success;
                    upload.InitializeTransfer();
                    game.RunUntil(() => uploaded != null && downloaded != null, 30);
                    pair[1].DownloadCreated -= created;

                    Assert.True(uploaded);
                    Assert.True(downloaded);
                }
            });
        }

        [Fact]
        public void UploadAloneInTheGroupFinishesFalse()
        {
            GameThread.Run(game =>
            {
                var alice = game.Join("alice", "224.64.32.90", 47090);
                var upload = new Upload(alice, new byte[] { 1, 2, 3 }, "alone.bin", 8, 512, 30);
                bool? finished = null;
                upload.OpertionFinished += (transfer, success) => finished = success;

                // No other member is in the group, so the upload finishes false inside this call,
                // before the loop runs again.
                upload.InitializeTransfer();

                Assert.False(finished);
            });
        }

        [Fact]
        public void AbortedUploadFinishesFalseOnBothSidesAndCachesNothing()
        {
            GameThread.Run(game =>
            {
                var pair = game.JoinPair("224.64.32.100", 47100);
                Download download = null;
                bool? uploaded = null, downloaded = null;
                pair[1].DownloadCreated += (created, member) =>
                {
                    created.OpertionFinished += (transfer, success) => downloaded = success;
                    download = created;
                };
                // Aborted within the upload's first three seconds, while it waits for receivers and sends no data yet.
                var content = new byte[2 * 8 * 502];
                new Random().NextBytes(content);
                var upload = new Upload(pair[0], content, "aborted.bin", 8, 512, 30);
                upload.OpertionFinished += (transfer, success) => uploaded = success;
                var started = DateTime.Now;
                upload.InitializeTransfer();
                // This waits until bob has created its download, so the abort reaches both sides.
                game.RunUntil(() => download != null);

                upload.Abort();
                upload.Dispose();
                game.RunUntil(() => downloaded != null);

                Assert.False(uploaded);
                Assert.False(downloaded);
                // The aborted download leaves no file under its hash in the cache.
                Assert.False(FileManager.Instance.StorageFile.FileExists(Path.Combine(FileManager.CacheFolder, download.TextHash)));
                // The disposed upload's three seconds of waiting for receivers end without a tick.
                game.RunUntil(() => DateTime.Now - started > TimeSpan.FromSeconds(4));
            });
        }

        [Fact]
        public void PacketPoolStaysUsableAfterABorrowFromAnEmptyPool()
        {
            // A pool of one packet makes the second borrow fail.
            var pool = new PacketPool<DataTransferPacket>(1, 512, size => new DataTransferPacket(size));
            var packet = pool.BorrowPacket();
            Assert.Throws<InvalidOperationException>(() => pool.BorrowPacket());

            // Returning the packet from another thread within five seconds shows that the failed
            // borrow left the pool unlocked.
            Assert.True(Task.Run(() => pool.ReturnPacket(packet)).Wait(TimeSpan.FromSeconds(5)), "The pool stays locked.");
            Assert.Same(packet, pool.BorrowPacket());
        }

        [Fact]
        public void UDPWindowSplitsTheBufferIntoWindowsUpToFullSize()
        {
            var source = new byte[5000];
            new Random(5).NextBytes(source);
            var target = new byte[source.Length];
            var pool = new PacketPool<DataTransferPacket>(16, 512, size => new DataTransferPacket(size));
            // With 8 slices of 502 bytes, a full window covers 4016 bytes, so offsets 0 to 4015
            // are inside it.
            var window = new UDPWindow(pool, source.Length, 502, 8);

            Assert.True(window.FillWindow(source, 1, 7));
            Assert.True(window.IsFull);
            Assert.True(window.IsInsideWindow(0));
            Assert.True(window.IsInsideWindow(4015));
            Assert.False(window.IsInsideWindow(4016));
            window.Clean(target);

            // Clean copies the window into target and moves the start to 4016. The 984 bytes left
            // make two packets, at 4016 with 502 bytes and at 4518 with 482 bytes.
            Assert.Equal(4016, window.WindowStart);
            Assert.Equal(2, window.PacketsInWindow);
            Assert.True(window.FillWindow(source, 1, 7));
            // The last packet's ContentSize is its 482 data bytes plus four more.
            Assert.Equal(482 + 4, window[4518].ContentSize);
            Assert.True(window.IsFull);
            Assert.False(window.IsInsideWindow(4015));
            window.Clean(target);

            // The start has reached FullSize, 5000, so FillWindow returns false and target holds
            // the whole source.
            Assert.Equal(window.FullSize, window.WindowStart);
            Assert.False(window.FillWindow(source, 1, 7));
            Assert.Equal(source, target);
        }

        [Fact]
        public void SpinLockLetsOneThreadInAtATime()
        {
            var spinLock = new CyviTia.Util.Threading.SpinLock(1);
            int count = 0;
            ThreadStart increment = () =>
            {
                for (int i = 0; i < 100000; i++)
                {
                    spinLock.Lock();
                    var seen = count;
                    // The read and the write are separate steps, so two threads inside at once
                    // would lose increments and leave the count below 200000.
                    count = seen + 1;
                    spinLock.Unlock();
                }
            };
            var first = new Thread(increment);
            var second = new Thread(increment);
            first.Start();
            second.Start();
            first.Join();
            second.Join();

            Assert.Equal(200000, count);
        }

        private static byte[] ReadAll(CacheFile file)
        {
            try
            {
                using (var stream = FileManager.Instance.OpenRead(file))
                {
                    var content = new MemoryStream();
                    stream.CopyTo(content);
                    return content.ToArray();
                }
            }
            catch (IOException)
            {
                // An empty array does not match the expected content, so RunUntil keeps polling.
                return new byte[0]; // still being written
            }
        }
    }
}
