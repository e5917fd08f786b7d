/*
 * Runs AlmevoUploadManager's single upload, multipart upload and existence check against the local
 * test server. Each upload test then checks the result either through Exists or by comparing the
 * local bytes with the copy in the server's storage folder. Every test gets a fresh manager, made
 * only after TestServer is ready.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brironex.Upload;
using Xunit;

namespace Brironex.Tests
{
    public class UploadTests
    {
        readonly AlmevoUploadManager manager;

        public UploadTests()
        {
            // Touching TestServer runs its static constructor, which starts the servers and sets
            // the endpoint variables before the manager is made.
            TestServer.Ensure();
            manager = new AlmevoUploadManager();
        }

        /// <summary>
        /// Maps a local file to the server's copy at storage, then bucket, then
        /// ORIGINAL_FILE_DIRECTORY plus the file name.
        /// </summary>
        static string Stored(string file) =>
            Path.Combine(TestServer.Storage, AlmevoUploadManager.BUCKET, AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY + Path.GetFileName(file));

        [Fact]
        public void Upload_StoresTheFile_AndExistsFindsIt()
        {
            var file = TestServer.NewFile(100000);
            Assert.True(manager.Upload(file));
            Assert.True(manager.Exists(Path.GetFileName(file)));
            Assert.True(File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(Stored(file))));
        }

        [Fact]
        public void MultipartUpload_WithDeleteFile_RemovesTheLocalFileOnceUploaded()
        {
            var file = TestServer.NewFile(17 * 1024 * 1024); // 16 MB and more goes as a multipart upload
            var data = File.ReadAllBytes(file);
            manager.MultipartUpload(file, deleteFile: true);
            // Polls up to 600 times at 100 ms, about 60 seconds, for the local file to disappear
            // before asserting.
            for (int i = 0; i < 600 && File.Exists(file); i++) Thread.Sleep(100);
            Assert.False(File.Exists(file));
            Assert.True(data.SequenceEqual(File.ReadAllBytes(Stored(file))));
        }

        [Fact]
        public async Task MultipartUpload_RefusedByTheStore_FailsAndKeepsTheLocalFile()
        {
            var file = TestServer.NewFile(1000);
            Directory.CreateDirectory(Stored(file)); // a folder where the object goes: the store cannot write it
            // Even with deleteFile set, a failed upload must leave the local file in place.
            await Assert.ThrowsAnyAsync<System.Exception>(() => manager.MultipartUpload(file, deleteFile: true));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public async Task UploadAsync_AlreadyCancelled_ReturnsFalseAndStoresNothing()
        {
            var file = TestServer.NewFile(1000);
            // The token is created already cancelled, so the upload faces cancellation from the
            // start.
            Assert.False(await manager.UploadAsync(file, new CancellationToken(true)));
            Assert.False(manager.Exists(Path.GetFileName(file)));
        }
    }
}
