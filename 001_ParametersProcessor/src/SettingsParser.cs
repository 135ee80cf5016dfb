/*
 * Merges installer custom-action parameters into a JSON settings file under the common application
 * data folder, and writes the file back when anything was set. Process loads the existing file as
 * a JObject. If the file is missing or unparsable, it starts instead from an empty ExpandoObject
 * holding an empty firmware object, then maps each recognised key onto a property. parseBool turns
 * string values into booleans. Its ArgumentException is caught per parameter, so a bad value is
 * logged and skipped while the rest are still applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace ParametersProcessor
{
   public class SettingsParser
   {
      public static bool Process(IDictionary<string, string> customActionData, Action<string> log)
      {
         bool configChanged = false;
         bool firstTimeLaunch = true;
         string wixUpdate = "";

         // A missing key leaves wixUpdate null, which the IsNullOrEmpty checks below treat the
         // same as an empty value.
         customActionData.TryGetValue("IsWixUpdate", out wixUpdate);

         string configPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Logitech\Tune\";
         string file = configPath + @"settings.json";

         dynamic jsonObj = new ExpandoObject();
         if (File.Exists(file))
         {
            string json = File.ReadAllText(file);
            try
            {
               jsonObj = JObject.Parse(json);
               // Only a successful parse clears this flag, so a corrupted file that is deleted
               // below is rebuilt from scratch like a first launch.
               firstTimeLaunch = false;
               log("[Config file] settings.json parsed: " + jsonObj.ToString());
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
               log("[Config file] settings.json is corrupted. Deleting config.. Details: " + ex.Message);
               File.Delete(file);
            }
         }

         if (firstTimeLaunch)
         {
            // Creates the folder so the write at the end can open the file even when nothing
            // existed before.
            Directory.CreateDirectory(configPath);
            jsonObj.firmware = new ExpandoObject();
            configChanged = true;
         }

         foreach (var parameter in customActionData)
         {
            try
            {
               // Keys are compared upper-cased, so matching ignores case; unknown keys, including
               // IsWixUpdate itself, fall through untouched.
               switch (parameter.Key.ToUpper())
               {
                  case "AUTOUPDATEAPP":
                     jsonObj.autoupdateApp = parseBool(parameter.Value);
                     configChanged = true;
                     break;
                  case "AUTOUPDATEFIRMWARE":
                     jsonObj.autoupdateFirmware = parseBool(parameter.Value);
                     configChanged = true;
                     break;
                  case "AUTOSTART":
                     // An "undefined" value defaults to true only when IsWixUpdate is absent or
                     // empty; otherwise parseBool throws on it, the catch below logs it and the
                     // existing setting stays as it was.
                     if (parameter.Value == "undefined" && string.IsNullOrEmpty(wixUpdate))
                        jsonObj.autostart = true;
                     else
                        jsonObj.autostart = parseBool(parameter.Value);
                     configChanged = true;
                     break;
                  case "ANALYTICSENABLED":
                     if (parameter.Value == "undefined" && string.IsNullOrEmpty(wixUpdate))
                        jsonObj.enableAnalytic = true;
                     else
                        jsonObj.enableAnalytic = parseBool(parameter.Value);
                     configChanged = true;
                     break;
                  case "DISABLERENAME":
                     jsonObj.disableRename = parseBool(parameter.Value);
                     configChanged = true;
                     break;
                  case "ADVSETTINGS":
                     // Quotes are stripped and the list lowercased, so "\"ANC=1;SleepTimer=30\""
                     // yields anc = true and sleepTimer = 30; pieces without exactly one '=' are
                     // skipped.
                     string advSettingsExtracted = parameter.Value.Replace(@"""", "");
					 if (advSettingsExtracted != "undefined")
					 {
						 advSettingsExtracted.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(x =>
						 {
							 string[] pair = x.Split('=');
							 if (pair.Length != 2)
								 return;
							 
							 // A loaded JObject has no firmware property when the file lacked it;
							 // reading it then gives null, so an empty object is added first.
							 if (jsonObj.firmware == null)
								 jsonObj.firmware = JObject.FromObject(new ExpandoObject());
							 
							 try
							 {
								 switch (pair[0])
								 {
									 case "anc":
										 jsonObj.firmware.anc = parseBool(pair[1]);
										 // Every accepted firmware value also resets isSet to
										 // false.
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
									 case "rotatetomute":
										 jsonObj.firmware.rotateToMute = parseBool(pair[1]);
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
									 case "equalizerenable":
										 jsonObj.firmware.equalizerEnable = parseBool(pair[1]);
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
									 case "sleeptimer":
										 jsonObj.firmware.sleepTimer = int.Parse(pair[1]);
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
									 case "sidetone":
										 jsonObj.firmware.sidetone = int.Parse(pair[1]);
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
									 case "language":
										 jsonObj.firmware.language = pair[1];
										 jsonObj.firmware.isSet = false;
										 configChanged = true;
										 break;
								 }
							 }
							 catch
							 {
								 log("[Config file | ADVSETTINGS] cannot cast parameter '" + pair[0] + "' with value '" + pair[1] + "'");
							 }
						 });
					 }
					 break;
               }
            }
            catch (ArgumentException)
            {
               log("[Config file] cannot cast parameter '" + parameter.Key + "' with value '" + parameter.Value + "'");
            }
         }

         if (configChanged)
         {
            // FileMode.Create replaces the whole file with the merged object; nothing is written
            // unless a first launch or an applied parameter set configChanged.
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
               writer.WriteLine(JObject.FromObject(jsonObj).ToString());
            }
         }

         // Returns true whenever the method completes; parameter errors show up only in the log.
         return true;
      }

      /// <summary>
      /// Accepts "true" or "false" in any case through bool.TryParse, then "1" or "0" after
      /// trimming; anything else, such as "undefined" or "yes", throws ArgumentException for the
      /// caller to catch.
      /// </summary>
      public static bool parseBool(string param)
      {
         bool parsedParam;
         if (!bool.TryParse(param, out parsedParam))
         {
            if (param.Trim() == "1")
               parsedParam = true;
            else if (param.Trim() == "0")
               parsedParam = false;
            else
               throw new System.ArgumentException("Cannot cast string to bool");
         }
         return parsedParam;
      }
   }
}
