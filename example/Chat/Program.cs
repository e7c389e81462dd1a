/*
 * Runs a console chat client inside a game loop. It reads a name and an optional group and port,
 * prints each added message and each download's start and result, and then joins the group. A
 * background thread reads typed lines into a queue, and a 50 ms XNATimer empties that queue on the
 * thread that calls game.Run, so Handle and the client are only touched from that thread. When
 * input ends, a queued "/leave" leaves the group and stops the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using CyviTia.Phone.Net;
using Microsoft.Xna.Framework;

namespace Chat
{
    /// <summary>
    /// Chat.exe NAME [GROUP PORT]: joins a multicast group, prints its messages and acts on typed lines.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A name alone uses the default group and port, and three arguments give the name,
            // group and port; two or more than three are rejected.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.WriteLine("usage: Chat.exe NAME [GROUP PORT]");
                return;
            }
            var game = new Game();
            var client = new MulticastClient(game) { ClientName = args[0] };
            client.Messages.CollectionChanged += (sender, e) =>
            {
                // Only additions are printed, and every item of one addition is printed in order;
                // removals and resets print nothing.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (Message message in e.NewItems)
                    {
                        Console.WriteLine("[{0}] {1}", message.Sender, message.Text);
                    }
                }
            };
            client.DownloadCreated += (download, member) =>
            {
                Console.WriteLine("download of {0} from {1} began", download.FileName, member.Name);
                // The finish handler is attached as soon as the download exists, so its success or
                // failure is printed.
                download.OpertionFinished += (transfer, success) => Console.WriteLine("download of {0} finished: {1}", transfer.FileName, success);
            };

            // Typed lines are handed to the game's thread, which owns the client's DispatcherTimers.
            var lines = new ConcurrentQueue<string>();
            // Each tick empties the whole queue, so a burst of typed lines is handled in one tick,
            // in the order they were typed.
            var input = new XNATimer(game) { Interval = TimeSpan.FromMilliseconds(50) };
            input.Tick += (sender, e) =>
            {
                string line;
                while (lines.TryDequeue(out line))
                {
                    Handle(game, client, line);
                }
            };
            input.Start();
            // Console.ReadLine blocks, so it gets its own thread, and IsBackground lets the
            // process end after game.Run returns while this thread still waits for input.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }
                // ReadLine returns null at the end of input, such as a closed pipe, and the queued
                // "/leave" then shuts down by the same path as a typed one.
                lines.Enqueue("/leave");
            }) { IsBackground = true }.Start();

            // ushort.Parse throws on a port such as "abc" or "70000", which ends the program
            // before the loop starts.
            client.JoinGroup(args.Length == 3 ? args[1] : MulticastClient.GROUP_ADDRESS, args.Length == 3 ? ushort.Parse(args[2]) : (ushort)MulticastClient.GROUP_PORT);
            // Blocks on this thread until a "/leave" calls game.Exit.
            game.Run();
        }

        private static void Handle(Game game, MulticastClient client, string line)
        {
            if (line.StartsWith("/send "))
            {
                // Substring(6) drops "/send ", and Trim means "/send  a.txt " reads "a.txt"; the
                // same path is passed as the file's name.
                var path = line.Substring(6).Trim();
                try
                {
                    // The whole file is read into memory. A missing file, denied access or an
                    // empty path prints the error and the chat goes on, and any other exception is
                    // not caught.
                    client.UploadFile(File.ReadAllBytes(path), path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    Console.WriteLine(e.Message);
                }
            }
            else if (line == "/files")
            {
                // Lists the name and length of each file in the cache.
                foreach (var file in FileManager.Instance)
                {
                    Console.WriteLine("{0} {1}", file.Name, file.Length);
                }
            }
            else if (line == "/ping")
            {
                client.PingTest();
                Console.WriteLine("ping test sent; its result goes to pingtest.log");
            }
            else if (line == "/leave")
            {
                client.LeaveGroup();
                game.Exit();
            }
            else
            {
                // Any other line, including an unknown slash command, is sent as chat text.
                client.SendMessage(line);
            }
        }
    }
}
