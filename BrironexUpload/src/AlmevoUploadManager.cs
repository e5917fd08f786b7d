/*
 * Uploads local files to one S3 bucket, keying each object by the file's name under a fixed
 * prefix, and checks whether a key exists. All instances share one static client that the first
 * constructor call creates, so a manager must be constructed before any upload or check runs.
 * Upload blocks, UploadAsync runs the transfer on a thread-pool task, and MultipartUpload sends 6
 * MB parts with infrequent-access storage and a public-read ACL, optionally deleting the local
 * file afterwards.
 */
using System;
using System.Threading.Tasks;

using Amazon;

using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using System.Threading;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;
using System.IO;

namespace Brironex.Upload
{
    public class AlmevoUploadManager
    {
		const bool DEBUG = false;
		const string ACCESS_KEY = "YOUR_ACCESS_KEY";
		const string SECRET_KEY = "YOUR_SECRET_KEY";

		public static string BUCKET = "sentio-prod";
		public static string ORIGINAL_FILE_DIRECTORY = "uploads/ThreeDModels_original/";
		public static string FILE_DIRECTORY = "uploads/ThreeDModels_original/";

		/// <summary>
		/// Null until the first constructor call; later constructions reuse the same client.
		/// </summary>
		static IAmazonS3 client;
		static RegionEndpoint REGION = RegionEndpoint.USEast1;

		public AlmevoUploadManager()
		{
			if (client == null)
			{
				client = new AmazonS3Client(ACCESS_KEY, SECRET_KEY, REGION);
			}
		}

		public bool Upload(string filePath)
		{
			var transferUtil = new TransferUtility(client);
			var shortFilename = Path.GetFileName(filePath);
			// Directories are dropped, so data/m.png becomes uploads/ThreeDModels_original/m.png,
			// and same-named files from different folders share one key.
			var s3Path = ORIGINAL_FILE_DIRECTORY + shortFilename;
			transferUtil.Upload(filePath, BUCKET, s3Path);
			Console.WriteLine("Upload completed");
			return true;
		}

		public async Task<bool> UploadAsync(string filePath, CancellationToken cancellationToken = default(CancellationToken))
		{
			return await Task.Run(async () =>
			{
				// Checked once before starting; later cancellation reaches the transfer through
				// the token passed below.
				if (cancellationToken.IsCancellationRequested)
					return false;
				var transferUtil = new TransferUtility(client);
				var shortFilename = Path.GetFileName(filePath);
				var s3Path = ORIGINAL_FILE_DIRECTORY + shortFilename;
				await transferUtil.UploadAsync(filePath, BUCKET, s3Path, cancellationToken);
				Console.WriteLine("Upload completed");
				return true;
			});
		}

		public bool Exists(string filename)
		{
			// The name is appended as given, without stripping directories as the upload methods
			// do.
			var s3Path = FILE_DIRECTORY + filename; 
			var info = new S3FileInfo(client, BUCKET, s3Path);
			return info.Exists;
		}

		public Task MultipartUpload(string filePath, bool deleteFile = false)
		{
			// Returns before the upload ends; the task tells when it ends and carries its
			// exceptions.
			return UploadFileAsync(filePath, deleteFile);
		}

		private static async Task UploadFileAsync(string filePath, bool deleteFile = false)
		{
			var shortFilename = Path.GetFileName(filePath);
			var s3Path = ORIGINAL_FILE_DIRECTORY + shortFilename; 
			bool uploaded = false;
			try
			{
				TransferUtility fileTransferUtility = new TransferUtility(client);
				TransferUtilityUploadRequest fileTransferUtilityRequest = new TransferUtilityUploadRequest
				{
					BucketName = BUCKET,
					FilePath = filePath,
					StorageClass = S3StorageClass.StandardInfrequentAccess,
					PartSize = 6291456, // 6 MB.  
					Key = s3Path,
					CannedACL = S3CannedACL.PublicRead
				};
				await fileTransferUtility.UploadAsync(fileTransferUtilityRequest);
				uploaded = true;
			}
			finally
			{
				// Runs whether the upload succeeded or threw, but removes the local file only once it
				// is stored.
				if (deleteFile && uploaded)
				{
					System.IO.File.Delete(filePath);
				}
			}
		}
    }
}
