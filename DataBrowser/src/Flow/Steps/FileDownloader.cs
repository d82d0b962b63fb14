/*
 * A Download variant that stores the response body as Base64 in the Output parameter. When
 * FileName is set, it also writes the raw bytes to a file in a Files folder under the application
 * base directory.
 */
namespace DataBrowser.Flow.Steps
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class FileDownloader : Download
    {
        public string FileName { get; set; }
        public override void Load(System.Xml.Linq.XElement element)
        {
            base.Load(element);
            FileName = element.Element("FileName")?.Value;
        }

        protected override async Task SetOutput(CrawlTask task, HttpResponseMessage response)
        {
            // The body is stored whatever the status code, because this override does not check
            // it.
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var base64 = Convert.ToBase64String(bytes);
            task.SetParam(Output, base64, true);
            if(!string.IsNullOrEmpty(FileName))
            {
                var filename = task.HandleExpression(FileName);
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The base path ends with a separator, so a sibling folder such as FilesX cannot
                // pass the prefix check. A name that resolves outside the folder, such as ..\x,
                // throws; by then Output is already set, and Download's catch reports the step as
                // failed.
                var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
                var filepath = Path.GetFullPath(Path.Combine(basePath, filename));
                if (!filepath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Invalid file name: {filename}");
                }
                // File.Create replaces any existing file with the same name.
                using (var file = System.IO.File.Create(filepath))
                {
                    await file.WriteAsync(bytes).ConfigureAwait(false);
                }
            }
        }

        public override StepType Type => StepType.FileDownloader;
    }
}
