// Stand-in for the suite's installer (run as Release/WebProlificInstaller.exe Auto): it installs nothing and exits
// with the code that <ExitCode> of the WebProlificInstaller.xml beside the release names, 0 when none.
using System;
using System.IO;
using System.Xml.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string LsXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "WebProlificInstaller.xml");
        if (!File.Exists(LsXml)) return 0;
        XElement LoCode = XDocument.Load(LsXml).Root.Element("ExitCode");
        return LoCode == null ? 0 : Convert.ToInt32(LoCode.Value);
    }
}
