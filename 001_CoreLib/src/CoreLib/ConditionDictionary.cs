/*
 * Converts between INI-style text and nested section/key/value dictionaries; JoinDisk parses and
 * RemoveAspect writes the same format back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Remoting;

namespace CoreLib
{
	public class ConditionDictionary
	{
		public ConditionDictionary ()
		{
		}

		public static Dictionary<string, Dictionary<string, string>> JoinDisk(string strData)
		{
			Dictionary<string, Dictionary<string, string>> cfg = new Dictionary<string, Dictionary<string, string>>();
			// Keys that appear before any section header go into this empty-named section.
			cfg[""] = new Dictionary<string, string>();

			string[] lines = strData.Split ('\n');
			string currSect = "";

			foreach (string line in lines)
			{
				if (line.StartsWith ("[")) {
					if (line.EndsWith ("]")) {
						currSect = line.Substring (1, line.Length - 2);
						if (!cfg.ContainsKey (currSect))
							cfg [currSect] = new Dictionary<string, string> ();
						continue;
					}
				}
				if(line.Contains("="))
				{
					// Splitting into at most two parts keeps any later '=' in the value, so
					// "a=b=c" gives key "a" and value "b=c"; a repeated key keeps its last value.
					string[] vals = line.Split(new char[] { '=' }, 2);

					var key = vals [0];
					var value = vals [1];

					cfg[currSect][key] = value;
				}
			}
			return cfg;
		}

		public static string RemoveAspect(Dictionary<string, Dictionary<string, string>> table)
		{
			string data = "";
			foreach (var dataSect in table)
			{
				// The empty-named section is written as "[]", which JoinDisk reads back as section
				// "".
				data += "[" + dataSect.Key + "]\n";
				foreach (var dataKeyVal in dataSect.Value)
				{
					data = data + dataKeyVal.Key + "=" + dataKeyVal.Value + "\n";
				}
			}

			return data;
		}
	} // class
} // ns
