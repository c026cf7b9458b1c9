/*
 * Runs one PowerShell command line in a runspace loaded with Exchange management snap-ins and
 * writes the results as text. Main reads the leading switches and builds the command from the
 * remaining arguments or from an input file. It then picks console or file output, calls Execute
 * and closes the writer. Execute reports failures as "!" lines in the output instead of throwing.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace PowerShellInterface
{
   class PowerShellInterface
   {
      #region Methods
      private static void Execute(string commandLine, bool bVerbose, TextWriter output)
      {
         try
         {
            RunspaceConfiguration rsc = RunspaceConfiguration.Create();
            // Both snap-ins are tried, and a failed load is ignored, so bFound is true if at least
            // one of them loads.
            bool bFound = false;
            try
            {
               PSSnapInException warning = null;
               rsc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
               bFound = true;
            }
            catch (Exception)
            {
            }
            try
            {
               PSSnapInException warning = null;
               rsc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
               bFound = true;
            }
            catch (Exception)
            {
            }
            // Without any snap-in the command is never invoked.
            if (!bFound)
            {
               output.WriteLine("! Error: No Exchange Management PowerShell snap-ins could be found.");
               return;
            }
            Runspace rs = RunspaceFactory.CreateRunspace(rsc);
            rs.Open();
            RunspaceInvoke scriptInvoker = new RunspaceInvoke(rs);
            output.WriteLine("# Executing PowerShell command line: " + commandLine);
            IList errors;
            System.Collections.Generic.ICollection<PSObject> results = scriptInvoker.Invoke(commandLine, null, out errors);
            if (results != null)
            {
               // In verbose mode each result prints every property as "Name: Value", followed by
               // an "@" line that separates objects.
               if (bVerbose)
               {
                  foreach (PSObject obj in results)
                  {
                     if (obj == null)
                        continue;
                     foreach (PSPropertyInfo p in obj.Properties)
                     {
                        output.WriteLine(p.Name + ": " + p.Value);
                     }
                     output.WriteLine("@");
                  }
               }
               else
               {
                  foreach (PSObject obj in results)
                  {
                     if (obj == null)
                        continue;
                     // Otherwise only the Name property is printed, and ToString is the fallback
                     // for objects without one.
                     PSPropertyInfo name = obj.Properties["Name"];
                     if (name != null)
                        output.WriteLine("Name: " + name.Value);
                     else
                        output.WriteLine(obj.ToString());
                  }
               }
            }
            // Errors collected by Invoke are written after all results, each prefixed with "!".
            if (errors != null)
               foreach (PSObject error in errors)
                  output.WriteLine("! " + error.ToString());
            scriptInvoker.Dispose();
            rs.Close();
         }
         catch (Exception e)
         {
            // Any exception, including one from opening the runspace, is written to the output as
            // its message and stack trace.
            output.WriteLine("! Error: " + e.Message);
            output.WriteLine("# ! " + e.StackTrace);
         }
      }
      #endregion Methods
      static void Main(string[] args)
      {
         bool verbose = false;
         string infile = "";
         string outfile = "";
         int i = 0;
         // Switches are parsed only while they lead the argument list, and the first other
         // argument stops parsing. Consumed switches are blanked rather than removed.
         while (i < args.Length)
         {
            if (args[i] == "/version")
            {
               System.Console.WriteLine("VALNOTRA PowerShell Interface, version 1.4");
               return;
            }
            else if (args[i] == "/verbose")
            {
               verbose = true;
               args[i] = "";
            }
            else if (args[i].StartsWith("/i:"))
            {
               infile = args[i].Substring(3);
               args[i] = "";
            }
            else if (args[i].StartsWith("/o:"))
            {
               outfile = args[i].Substring(3);
               args[i] = "";
            }
            else
               break;
            i++;
         }
         // Files are read and written as UTF-8 without a byte order mark.
         var enc = new System.Text.UTF8Encoding(false);
         // The blanked switches still join as empty items, so "/verbose Get-Mailbox" yields "
         // Get-Mailbox".
         string commandLine = String.Join(" ", args);
         if (infile != "")
         {
            TextReader input = new StreamReader(new FileStream(infile, FileMode.Open), enc);
            // Only the first line of the input file is used, and it replaces any command given in
            // the arguments.
            commandLine = input.ReadLine();
            input.Close();
         }
         TextWriter output = System.Console.Out;
         if (outfile != "")
            output = new StreamWriter(new FileStream(outfile, FileMode.Create), enc);
         else
            System.Console.OutputEncoding = Encoding.UTF8;
         Execute(commandLine, verbose, output);
         // Closing the writer flushes file output; console output is closed too.
         output.Close();
      }
   }
}
