// Stand-in for Windows PowerShell's engine: each command line runs in a new PowerShell 7 (pwsh) process.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace System.Management.Automation
{
   public class PSSnapInException : Exception
   {
   }

   public class PSPropertyInfo
   {
      public string Name;
      public object Value;
   }

   public class PSPropertyInfoCollection : List<PSPropertyInfo>
   {
      // A missing property gives null; names are compared without case.
      public PSPropertyInfo this[string name]
      {
         get { return Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
      }
   }

   // One element of CLIXML: its properties are the named children of <Props> and <MS>, <Nil> being null.
   public class PSObject
   {
      private readonly string text;
      public readonly PSPropertyInfoCollection Properties = new PSPropertyInfoCollection();

      internal PSObject(XElement e)
      {
         text = Text(e);
         foreach (XElement p in e.Elements().Where(c => c.Name.LocalName == "Props" || c.Name.LocalName == "MS").Elements())
            if (p.Attribute("N") != null)
               Properties.Add(new PSPropertyInfo { Name = (string)p.Attribute("N"), Value = p.Name.LocalName == "Nil" ? null : Text(p) });
      }

      // The <ToString> child, else the element's own text and that of an unnamed value child (the <DT> of a date).
      private static string Text(XElement e)
      {
         XElement s = e.Element(e.Name.Namespace + "ToString");
         return s != null ? s.Value : string.Concat(e.Nodes().Concat(e.Elements().Where(c => c.Attribute("N") == null).SelectMany(c => c.Nodes())).OfType<XText>().Select(t => t.Value));
      }

      public override string ToString()
      {
         return text;
      }
   }
}

namespace System.Management.Automation.Runspaces
{
   public class RunspaceConfiguration
   {
      internal readonly List<string> snapIns = new List<string>();

      public static RunspaceConfiguration Create()
      {
         return new RunspaceConfiguration();
      }

      // A snap-in is installed where a PSModulePath entry holds a folder of its name.
      public void AddPSSnapIn(string name, out PSSnapInException warning)
      {
         warning = null;
         if (!(Environment.GetEnvironmentVariable("PSModulePath") ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Any(p => Directory.Exists(Path.Combine(p, name))))
            throw new PSSnapInException();
         snapIns.Add(name);
      }
   }

   public class Runspace
   {
      internal List<string> snapIns;

      public void Open()
      {
      }

      public void Close()
      {
      }
   }

   public static class RunspaceFactory
   {
      public static Runspace CreateRunspace(RunspaceConfiguration configuration)
      {
         return new Runspace { snapIns = configuration.snapIns };
      }
   }

   public class RunspaceInvoke : IDisposable
   {
      private readonly Runspace runspace;

      public RunspaceInvoke(Runspace runspace)
      {
         this.runspace = runspace;
      }

      // Results come from standard output, errors from standard error.
      public List<PSObject> Invoke(string script, IEnumerable input, out IList errors)
      {
         script = string.Concat(runspace.snapIns.Select(n => "Import-Module " + n + "\n")) + script;
         var info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -OutputFormat Xml -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
         info.UseShellExecute = false;
         info.RedirectStandardOutput = info.RedirectStandardError = true;
         info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
         Process pwsh = Process.Start(info);
         var error = pwsh.StandardError.ReadToEndAsync();
         List<PSObject> results = Read(pwsh.StandardOutput.ReadToEnd()).Select(e => e.Name.LocalName == "Nil" ? null : new PSObject(e)).ToList();
         errors = Read(error.Result).Where(e => (string)e.Attribute("S") == "Error").Select(e => new PSObject(e)).ToList();
         return results;
      }

      // The elements under <Objs>, after the stream's "#< CLIXML" line.
      private static IEnumerable<XElement> Read(string clixml)
      {
         int start = clixml.IndexOf("<Objs");
         return start < 0 ? Enumerable.Empty<XElement>() : XElement.Parse(clixml.Substring(start)).Elements();
      }

      public void Dispose()
      {
      }
   }
}
