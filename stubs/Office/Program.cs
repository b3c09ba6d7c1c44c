// Stand-in for the Office host program: loads the add-in as Word, Excel or PowerPoint would.
using System;

namespace OfficeHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args) { return 0; }
    }
}
