// Example: uploads the file named on the command line to the model storage and asks whether it exists.
// Against the stand-in: AWS_ENDPOINT_URL_S3=http://127.0.0.1:PORT MONO_IOMAP=all mono Upload.exe FILE
using System;
using System.IO;
using Brironex.Upload;

class Program
{
    static void Main(string[] args)
    {
        var manager = new AlmevoUploadManager();
        manager.Upload(args[0]);
        Console.WriteLine("Exists: " + manager.Exists(Path.GetFileName(args[0])));
    }
}
