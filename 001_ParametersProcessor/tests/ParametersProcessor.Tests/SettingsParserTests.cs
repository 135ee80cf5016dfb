/*
 * Runs SettingsParser.Process against the real settings.json it writes. Each test feeds key=value
 * parameters through Run, reads the file back as JSON and checks the top-level keys, the firmware
 * section and the collected log lines. The tests are never given the file's path:
 * LocateSettingsFile finds it once by running Process and seeing which file changed. The
 * constructor and Dispose wrap every test so the machine's own settings survive the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ParametersProcessor;
using Xunit;

namespace ParametersProcessor.Tests
{
   /// <summary>
   /// Process writes one fixed settings.json under CommonApplicationData (run under Mono with
   /// MONO_IOMAP=all). Each test starts without the file and puts back what was there before.
   /// </summary>
   public class SettingsParserTests : IDisposable
   {
      /// <summary>
      /// Computed once, when the class is first used and before any constructor runs, so the probe
      /// write happens before the first snapshot.
      /// </summary>
      private static readonly string SettingsFile = LocateSettingsFile();
      private readonly byte[] original;
      private readonly List<string> log = new List<string>();

      public SettingsParserTests()
      {
         // Snapshot first, then delete, so every test sees a fresh install; a null snapshot tells
         // Dispose there was no file to put back.
         original = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;
         File.Delete(SettingsFile);
      }

      public void Dispose()
      {
         if (original != null)
            File.WriteAllBytes(SettingsFile, original);
         else
            File.Delete(SettingsFile);
      }

      /// <summary>The settings.json two folders below CommonApplicationData that Process writes.</summary>
      private static string LocateSettingsFile()
      {
         string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
         // A lambda so the search runs again after Process writes. Second-level folders that deny
         // listing are skipped rather than failing the scan.
         Func<IEnumerable<string>> candidates = () => Directory.GetDirectories(common)
            .SelectMany(dir => { try { return Directory.GetDirectories(dir); } catch (UnauthorizedAccessException) { return new string[0]; } })
            .Select(dir => Path.Combine(dir, "settings.json"))
            .Where(File.Exists);
         var before = candidates().ToDictionary(f => f, File.ReadAllBytes);
         SettingsParser.Process(new Dictionary<string, string> { { "DISABLERENAME", "1" } }, s => { });
         // The newest write is the file Process just wrote. First throws if no settings.json
         // exists two levels down.
         string file = candidates().OrderByDescending(File.GetLastWriteTimeUtc).First();
         // Undoes the probe: restores the earlier bytes, or deletes a file the probe created.
         if (before.TryGetValue(file, out byte[] kept))
            File.WriteAllBytes(file, kept);
         else
            File.Delete(file);
         return file;
      }

      private JObject Run(params string[] pairs)
      {
         // Splits at the first '=' only, so "ADVSETTINGS=ANC=1;SleepTimer=30" keeps
         // "ANC=1;SleepTimer=30" as its value; a repeated key makes ToDictionary throw.
         var data = pairs.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
         Assert.True(SettingsParser.Process(data, log.Add));
         return JObject.Parse(File.ReadAllText(SettingsFile));
      }

      [Fact]
      public void FreshInstallWritesSettingsFromParameters()
      {
         JObject json = Run("AUTOSTART=1", "ADVSETTINGS=ANC=1;SleepTimer=30", "AutoUpdateApp=false");

         Assert.True((bool)json["autostart"]);
         Assert.False((bool)json["autoupdateApp"]);
         Assert.True((bool)json["firmware"]["anc"]);
         Assert.Equal(30, (int)json["firmware"]["sleepTimer"]);
         Assert.False((bool)json["firmware"]["isSet"]);
      }

      [Fact]
      public void ExistingFileIsMergedAndGainsAFirmwareSection()
      {
         File.WriteAllText(SettingsFile, "{\"autostart\":false,\"other\":\"kept\"}");

         // AUTOSTART is not passed, so the file's false survives. The quoted ADVSETTINGS value is
         // still read, and the unknown key is not written.
         JObject json = Run("AUTOUPDATEFIRMWARE=TRUE", "ADVSETTINGS=\"RotateToMute=0\"", "UnknownKey=1");

         Assert.False((bool)json["autostart"]);
         Assert.Equal("kept", (string)json["other"]);
         Assert.True((bool)json["autoupdateFirmware"]);
         Assert.False((bool)json["firmware"]["rotateToMute"]);
         Assert.Null(json["UnknownKey"]);
         Assert.Contains(log, l => l.StartsWith("[Config file] settings.json parsed"));
      }

      [Fact]
      public void CorruptFileIsDeletedAndRebuilt()
      {
         File.WriteAllText(SettingsFile, "{\"autostart\": tru");

         JObject json = Run("ANALYTICSENABLED=0");

         Assert.Contains(log, l => l.Contains("settings.json is corrupted"));
         // The property order shows the corrupt content was thrown away: only the new firmware
         // section and the one parameter remain.
         Assert.Equal(new[] { "firmware", "enableAnalytic" }, json.Properties().Select(p => p.Name));
         Assert.False((bool)json["enableAnalytic"]);
      }

      [Fact]
      public void UndefinedDefaultsToTrueOnlyOnAFreshInstall()
      {
         JObject fresh = Run("AUTOSTART=undefined", "ANALYTICSENABLED=undefined", "IsWixUpdate=");
         Assert.True((bool)fresh["autostart"]);
         Assert.True((bool)fresh["enableAnalytic"]);

         File.WriteAllText(SettingsFile, "{\"autostart\":false,\"enableAnalytic\":false}");
         // With IsWixUpdate set, 'undefined' cannot be cast. It is logged and the stored false
         // values stay.
         JObject update = Run("IsWixUpdate=1", "AUTOSTART=undefined", "ANALYTICSENABLED=undefined");
         Assert.False((bool)update["autostart"]);
         Assert.False((bool)update["enableAnalytic"]);
         Assert.Contains("[Config file] cannot cast parameter 'AUTOSTART' with value 'undefined'", log);
      }

      [Fact]
      public void AdvancedSettingsSkipMalformedPairsAndDropOnlyBadValues()
      {
         // Trace: 'anc' has no '=' and 'Sidetone=5=6' has two, so both are skipped silently, as is
         // the empty pair. The later 'Sidetone=7' sets 7 and 'DE' is stored lower-cased. 'abc' and
         // 'yes' fail their casts and are only logged.
         JObject json = Run("ADVSETTINGS=anc;Sidetone=5=6;SleepTimer=abc;;Sidetone=7;Language=DE;EqualizerEnable=yes");

         JObject firmware = (JObject)json["firmware"];
         Assert.Null(firmware["anc"]);
         Assert.Null(firmware["sleepTimer"]);
         Assert.Null(firmware["equalizerEnable"]);
         Assert.Equal(7, (int)firmware["sidetone"]);
         Assert.Equal("de", (string)firmware["language"]);
         // The whole log must equal these two lines, so a fresh install with no file logs nothing
         // else; keys appear lower-cased.
         Assert.Equal(new[]
         {
            "[Config file | ADVSETTINGS] cannot cast parameter 'sleeptimer' with value 'abc'",
            "[Config file | ADVSETTINGS] cannot cast parameter 'equalizerenable' with value 'yes'",
         }, log);
      }

      [Fact]
      public void ParseBoolAcceptsWordsAndDigitsOnly()
      {
         Assert.True(SettingsParser.parseBool("True"));
         Assert.False(SettingsParser.parseBool("FALSE"));
         // Surrounding whitespace is ignored and the words match in any case; anything else, the
         // empty string included, throws.
         Assert.True(SettingsParser.parseBool(" 1 "));
         Assert.False(SettingsParser.parseBool("0"));
         foreach (string bad in new[] { "yes", "2", "" })
            Assert.Throws<ArgumentException>(() => SettingsParser.parseBool(bad));
      }
   }
}
