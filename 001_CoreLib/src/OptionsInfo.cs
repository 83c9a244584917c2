/*
 * Abstract holder for a fixed set of status strings that derived classes fill in and that are
 * rendered as labelled description lines. JoinDisk maps the fields to "LABEL (fieldName)" keys,
 * some of which combine several fields into one sentence, and drops pairs whose value is null or
 * empty. RemoveAspect turns those pairs into "key: value" text. Allocate and OrderStub let a
 * subclass fill a field from a getter that may throw, storing error text instead of propagating
 * the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public abstract class OptionsInfo
    {
        public string deleteStatus;
        public string extraSource;
        public string hashList;
        public string importCollection;
        public string mdusageID;
        public string parserUsage;
        public string stackRange;
        public string textStatus;
        public string timestampCollection;
        public string touchValue;
        public string updateState;
        public string sizeOutput;
        public string dateAvailable;
        public string idAvailable;
        public string idList;
        public string registerAvailable;
        public string templateAvailable;
        public string templateList;
        public string IDConsole;
        public string analysisHash;
        public string analysisInstance;
        public string registerHandle;
        public string versionID;
        public string parserOutput;
        public string versionAvailable;
        public List<string> AdditionalNotices;

        /// <summary>
        /// Return custom key-value list to build description.
        /// </summary>
        /// <returns></returns>
        public virtual List<KeyValuePair<string, string>> JoinDisk()
        {
            var ci = new List<KeyValuePair<string, string>>();
            // Each key is a category label followed by the field name taken from nameof, so
            // renaming a field changes the displayed key.
            ci.Add(new KeyValuePair<string, string>("SPECIFIED (" + nameof(deleteStatus) + ")", deleteStatus));
            ci.Add(new KeyValuePair<string, string>("DETECTED (" + nameof(extraSource) + ")", extraSource));
            ci.Add(new KeyValuePair<string, string>("REACHABLE (" + nameof(hashList) + ")", hashList));
            ci.Add(new KeyValuePair<string, string>("ACQUISITION (" + nameof(importCollection) + ")", importCollection));
            // Rows built around literal text are never empty, so they survive the filter even when
            // their fields are null; for example, a null timestampCollection still yields " data
            // collection task".
            ci.Add(new KeyValuePair<string, string>("CONNECTION (" + nameof(timestampCollection) + ")", timestampCollection + " data collection task"));
            ci.Add(new KeyValuePair<string, string>("DETECTION (" + nameof(touchValue) + ")", $"Detection start set date {touchValue}, runtime {updateState}, process execution time {sizeOutput}"));
            ci.Add(new KeyValuePair<string, string>("ANALYSIS (" + nameof(mdusageID) + ")", $"{mdusageID} processors, {stackRange} functions, {parserUsage} directives, limit: {textStatus}"));
            ci.Add(new KeyValuePair<string, string>("VALIDATION (" + nameof(idAvailable) + ")", idAvailable));
            ci.Add(new KeyValuePair<string, string>("VALIDATION (" + nameof(idList) + ")", idList));
            ci.Add(new KeyValuePair<string, string>("VALIDATION (" + nameof(registerAvailable) + ")", registerAvailable));
            ci.Add(new KeyValuePair<string, string>("VALIDATION (" + nameof(templateAvailable) + ")", templateAvailable));
            ci.Add(new KeyValuePair<string, string>("VALIDATION (" + nameof(templateList) + ")", templateList));
            ci.Add(new KeyValuePair<string, string>("DATE (" + nameof(dateAvailable) + ")", dateAvailable));
            ci.Add(new KeyValuePair<string, string>("VERSION (" + nameof(analysisInstance) + ")", $"{analysisInstance} ({IDConsole})"));
            ci.Add(new KeyValuePair<string, string>("STATUS (" + nameof(analysisHash) + ")", analysisHash));
            ci.Add(new KeyValuePair<string, string>("RUNTIME (" + nameof(registerHandle) + ")", registerHandle));
            ci.Add(new KeyValuePair<string, string>("RUNTIME VERSION (" + nameof(registerHandle) + ")", registerHandle));
            ci.Add(new KeyValuePair<string, string>("COUNTS (" + nameof(parserOutput) + ")", parserOutput));
            ci.Add(new KeyValuePair<string, string>("NOTICES (" + nameof(versionAvailable) + ")", versionAvailable));
            // Only rows holding a plain field value can be removed here, such as SPECIFIED when
            // deleteStatus is null.
            return ci.Where(i => !string.IsNullOrEmpty(i.Value)).ToList();
        }
        /// <summary>
        /// Return list of all public definition lines.
        /// </summary>
        /// <returns></returns>
        public virtual List<string> RemoveAspect()
        {
            // Each pair becomes one line; for example, key "DATE (dateAvailable)" with value "x"
            // gives "DATE (dateAvailable): x".
            return JoinDisk().Select(i => $"{i.Key}: {i.Value}").ToList();
        }

        protected void Allocate(ref string SetHandle, Func<string> activeData, Func<Exception, string> firstContainer = null)
        {
            // Writing through ref lets a subclass assign any of its string fields in one call.
            SetHandle = OrderStub(activeData, firstContainer);
        }

        protected string OrderStub(Func<string> topRows, Func<Exception, string> startOption = null)
        {
            try
            {
                return topRows();
            }
            catch (Exception ex)
            {
                // If the fallback formatter is missing or throws, the exception message is used
                // instead. For example, a getter that throws with message "denied" and has no
                // fallback stores "denied", which JoinDisk then shows as a non-empty value.
                if (startOption != null)
                {
                    try
                    {
                        return startOption(ex);
                    }
                    catch { }
                }
                return (ex.Message);
            }
        }
    }
}
