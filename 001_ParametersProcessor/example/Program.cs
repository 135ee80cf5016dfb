using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParametersProcessor;

namespace ParametersProcessor.Example
{
   /// <summary>
   /// Passes KEY=VALUE arguments to SettingsParser.Process as the installer's custom-action data,
   /// printing each log line, then prints the settings.json that was written.
   /// </summary>
   public static class Program
   {
      public static int Main(string[] args)
      {
         var data = new Dictionary<string, string>();
         foreach (string arg in args)
         {
            int eq = arg.IndexOf('=');
            if (eq <= 0)
            {
               Console.Error.WriteLine("usage: KEY=VALUE ...  (got '" + arg + "')");
               return 2;
            }
            data[arg.Substring(0, eq)] = arg.Substring(eq + 1);
         }

         SettingsParser.Process(data, line => Console.WriteLine("log: " + line));

         string file = FindSettingsFile();
         Console.WriteLine(File.ReadAllText(file));
         return 0;
      }

      /// <summary>
      /// The settings.json that Process writes lies two folders below CommonApplicationData;
      /// the one written last is it.
      /// </summary>
      public static string FindSettingsFile()
      {
         string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
         return Directory.GetDirectories(common)
            .SelectMany(dir => { try { return Directory.GetDirectories(dir); } catch (UnauthorizedAccessException) { return new string[0]; } })
            .Select(dir => Path.Combine(dir, "settings.json"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
      }
   }
}
