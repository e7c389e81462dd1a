/*
 * Writes a cache entry straight into storage and then builds a fresh FileManager through its
 * non-public constructor. The test checks that the new manager lists that entry with the name and
 * length read from its bytes, and that it can write over, read and delete it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class CacheTests
    {
        [Fact]
        public void FileCachedByAnEarlierRunIsListedReadWrittenAndDeleted()
        {
            var storage = FileManager.Instance.StorageFile;
            // A new hash for each run keeps this entry apart from entries left behind by earlier
            // runs.
            var hash = Guid.NewGuid().ToString("N");
            using (var stream = storage.CreateFile(Path.Combine(FileManager.CacheFolder, hash)))
            {
                // The stored layout is the name in UTF-8, a zero byte, then the content. The
                // expected length 7 is the length of "content" alone, and the two-byte "ä" checks
                // that the name is decoded as UTF-8.
                var bytes = Encoding.UTF8.GetBytes("näme.txt\0content");
                stream.Write(bytes, 0, bytes.Length);
            }

            // A FileManager that starts after the file was cached.
            var manager = (FileManager)Activator.CreateInstance(typeof(FileManager), true);
            var file = manager.Single(f => f.Hash == hash);
            Assert.Equal("näme.txt", file.Name);
            Assert.Equal(7u, file.Length);

            using (var stream = manager.OpenWrite(file))
            {
                // OpenWrite starts at the first content byte, so the single "C" replaces the "c"
                // and the read gives "Content".
                stream.Write(Encoding.UTF8.GetBytes("C"), 0, 1);
            }
            using (var reader = new StreamReader(manager.OpenRead(file)))
            {
                Assert.Equal("Content", reader.ReadToEnd());
            }

            manager.DeleteFile(file);
            Assert.DoesNotContain(manager, f => f.Hash == hash);
            // Deleting removes the entry from both the manager's list and storage.
            Assert.False(storage.FileExists(Path.Combine(FileManager.CacheFolder, hash)));
        }
    }
}
