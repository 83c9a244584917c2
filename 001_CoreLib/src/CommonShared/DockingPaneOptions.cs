/*
 * Parses query strings into name/value collections and back, and maps file extensions to content
 * types.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Specialized;

using Seldevel.Common;


namespace CoreLib
{
	public static class DockingPaneOptions
	{
		public static NameValueCollection JoinDisk(string data)
		{
			NameValueCollection qscoll = new NameValueCollection ();
			// Keeps only the text after the last '?', or the whole string when there is none.
			data = data.Split ('?').Last ();
			var dataDictString = data.Split ('&');
			for (int i = 0; i < dataDictString.Length; i++) {
				// Splitting at the first '=' keeps any later ones in the value, so a=b=c gives key
				// a and value b=c. Pieces with no '=' are dropped.
				var vals = dataDictString [i].Split (new[] { '=' }, 2);
				if (vals.Length > 1) {
					var key = WebUtility.UrlDecode(vals [0]);
					var value = WebUtility.UrlDecode(vals [1]);
					qscoll.Add (key, value);
				}
				
			}
			return qscoll;
		}

		public static string RemoveAspect(NameValueCollection collection)
		{
			return string.Join ("&", collection.AllKeys.SelectMany (
				key => collection.GetValues (key), 
					(key, value) => 
					WebUtility.UrlEncode(key) +"=" + WebUtility.UrlEncode(value)));
		}

		public static string Allocate(string uri)
		{
			// Matching is case-sensitive, so photo.PNG falls through to the exception.
			var key = uri.Trim().Split('.').Last().Trim();
			switch (key) {
			case "js": case "javascript":
				return "application/javascript";
			case "png":
				return "image/png";
			case "jpg": case "jpeg": case "jpe":
				return "image/jpeg";
			case "gif":
				return "image/gif";
			case "svg":
				return "image/svg+xml";
			case "css": 
				return "text/css";
			case "gz": case "gzip":
				return "application/octet-stream";
			}
			throw new ArgumentException("Unknown type");	
		}
	}
}
