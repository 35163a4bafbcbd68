using System;
using System.IO;
using System.Text;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    /// <summary>
    /// A TextWriter that hands every text written to it to an action, so that console output
    /// can land in a log box.
    /// </summary>
    public class RedirectConsole : TextWriter
    {
        private readonly Action<string> write;

        public RedirectConsole(Action<string> write)
        {
            this.write = write;
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            write(value.ToString());
        }

        public override void Write(string value)
        {
            write(value);
        }
    }
}
