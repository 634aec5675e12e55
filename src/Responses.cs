using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Java.IO;
using Java.Lang;
using Java.Util.Zip;

namespace Pushphone
{
  class NotModifiedResponse : HttpResponse
  {
    public NotModifiedResponse(HttpRequest request) : base(request, 304)
    {
    }


    public override async Task WriteAsync()
    {
      await WriteHeadersAsync();
    }
  }


  class RedirectResponse : HttpResponse
  {
    public RedirectResponse(HttpRequest request, string uri): base(request, 303)
    {
      HeaderFields.Add("Location", uri);
    }


    public override async Task WriteAsync()
    {
      await WriteHeadersAsync();
    }
  }


  class FilesStreamResponse : HttpResponse
  {
    private const int BUFFER_SIZE = 2048;

    private byte[] buffer = new byte[BUFFER_SIZE];
    private IEnumerable<Java.IO.File> _files;

    public FilesStreamResponse(HttpRequest request, IEnumerable<Java.IO.File> files) : base(request, 200)
    {
      _files = files;
      HeaderFields.Add("Content-Type", "application/zip");
      HeaderFields.Add("Content-Disposition", "attachment; filename=files.zip");
    }


    public override async Task WriteAsync()
    {
      // Headers go out before any zip bytes because the zip is streamed straight onto the network
      // stream.
      await WriteHeadersAsync();


      var zip = new ZipOutputStream(Request._networkStream);
      try
      {
        // Level 0 stores entries without compression, so the download is a plain uncompressed zip.
        zip.SetLevel(0);

        foreach (var f in this._files)
        {
          if (f.IsDirectory)
          {
            // Entry names are cut after the parent path, so a folder keeps its own name as the top
            // level inside the zip, for example "/sdcard/Music/a.mp3" with parent "/sdcard"
            // becomes "Music/a.mp3".
            await Zip(zip, f, f.Parent.Length);
          }
          else
          {
            var fileStream = new BufferedInputStream(System.IO.File.OpenRead(f.Path), BUFFER_SIZE);
            try
            {
              zip.PutNextEntry(new ZipEntry(f.Path.Substring(f.Parent.Length + 1)));
              int bytesRead;
              // The Java stream returns -1 at end of file, not 0, so the loop stops only on -1.
              while ((bytesRead = await fileStream.ReadAsync(buffer, 0, BUFFER_SIZE)) != -1)
              {
                await zip.WriteAsync(buffer, 0, bytesRead);
              }
            }
            finally
            {
              fileStream.Close();
              fileStream.Dispose();
            }
          }
        }
      }
      finally
      {
        // Closing the zip writes its central directory; without it the browser receives an
        // unreadable archive.
        zip.Close();
        zip.Dispose();
      }
    }


    private async Task Zip(ZipOutputStream zipOutputStream, Java.IO.File file, int basePathLength)
    {
      foreach(var f in await file.ListFilesAsync() ?? new Java.IO.File[0])
      {
        if (f.IsDirectory)
        {
          // Subfolders keep the same base length, so every nested path stays relative to the
          // selected folder's parent.
          await Zip(zipOutputStream, f, basePathLength);
        }
        else
        {
          var fileStream = new BufferedInputStream(System.IO.File.OpenRead(f.Path), BUFFER_SIZE);
          try
          {
            zipOutputStream.PutNextEntry(new ZipEntry(f.Path.Substring(basePathLength + 1)));
            int bytesRead;
            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, BUFFER_SIZE)) != -1)
            {
             await zipOutputStream.WriteAsync(buffer, 0, bytesRead);
            }
          }
          finally
          {
            fileStream.Close();
            fileStream.Dispose();
          }
        }
      }

    }
  }
}
