// Stand-in for the common library's writer that copies a console's output into a log file.
using System.IO;
using System.Text;

namespace Fenlalio.CommonLibrary.Helpers
{
    /// <summary>
    /// Writes everything to both writers. Closing it closes the second one, the log file, and
    /// leaves the first, the console, open.
    /// </summary>
    public class CustomTextWriter : TextWriter
    {
        private readonly TextWriter console;

        private readonly TextWriter file;

        public CustomTextWriter(TextWriter console, TextWriter file)
        {
            this.console = console;
            this.file = file;
        }

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            console.Write(value);
            file.Write(value);
        }

        public override void Write(string value)
        {
            console.Write(value);
            file.Write(value);
        }

        public override void Flush()
        {
            console.Flush();
            file.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                file.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
