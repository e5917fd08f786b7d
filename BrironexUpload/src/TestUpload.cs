/*
 * Entry point that constructs the manager and uploads one fixed local file.
 */
namespace Brironex.Upload
{
    class TestUpload
    {
		static void Main(string[] args)
		{
			AlmevoUploadManager man = new AlmevoUploadManager();
			man.Upload(@"D:\UnityPlayGround\RevitPlugin\Sentio\Resources\user.png");
		}

         
    }
}
