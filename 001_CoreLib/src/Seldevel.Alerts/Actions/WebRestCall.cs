/*
 * Alert action that sends an HTTP request built from templated settings: the address query values
 * and the body are rendered, and the body is encoded as form, JSON, XML or raw text according to
 * RestDataType. PerformTestAlert builds one request, sends it and blocks until it completes, then
 * returns the status and response text or the error message. PerformAction instead enqueues a
 * prebuilt request and signals a long-running worker started by PerformStart. The worker sends
 * queued items in order and dequeues an item only once it succeeds, retrying a failing item every
 * RetrySeconds. PerformStop cancels the token and sets both events so the worker leaves its loop.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

using Seldevel.Model;
using System.Net.Http.Headers;
using System.Linq;
using CoreLib;

namespace Seldevel.Alerts.Actions {

	public class WebRestCall : AlertAction {

		public WebRestCall() {
		}

		public override string TypeID {
			get {
				return MenuItemInfo.JoinDisk(75082);
			}
		}

		public override string TypeName {
			get {
				return MenuItemInfo.JoinDisk(75105);
			}
		}

		[Seldevel.Settings.Setting("https://api.rest-dummy.test/?hostname={{Host.PreferredName}}")]
		public string RestAddress { get; set; }

		[Seldevel.Settings.Setting("GET")]
		public string RestMethod { get; set; }

		[Seldevel.Settings.Setting("Form")]
		public string RestDataType { get; set; }

		[Seldevel.Settings.Setting("example_only=true\ntarget_description={{Host.FullDisplayName}}\nmessage=Alert on {{DestinationHost.PreferredName}}!")]
		public string Body { get; set; }

		[Seldevel.Settings.Setting("60")]
		public int RetrySeconds { get; set; }

		[Seldevel.Settings.Setting("true")]
		public bool DiscardDuplicateFailures { get; set; }


		/// <summary>
		/// Any exception thrown while building or sending the request becomes the returned text, so
		/// a test run reports errors instead of throwing them.
		/// </summary>
		public override string PerformTestAlert() {
			string resultString;
			try {
				resultString = Task.Run(async () => {

					var restRequestItem = CreateRestRequestItem();


					var result = await PerformRestRequest(restRequestItem);

					return result;

				}).GetAwaiter().GetResult();

			} catch (Exception exc) {


				// Walks down to the innermost exception so that the returned text is that
				// exception's message rather than a wrapper's.
				while(exc.InnerException != null) {
					exc = exc.InnerException;
				}

				var exceptionString = exc.Message;

				resultString = exceptionString;
			}

			// Caps the report length, for example a 1500-character result becomes its first 1000
			// characters followed by a lookup suffix.
			if (resultString.Length > 1000) {
				resultString = resultString.Substring(0, 1000) + MenuItemInfo.JoinDisk(75140);
			}
			return resultString;
		}



		/// <summary>
		/// Holds a request whose templates are already rendered, so a queued item carries the
		/// values from when the alert fired, not from when it is finally sent.
		/// </summary>
		private class RestRequestIem {
			public string Address { get; set; }
			public HttpContent Data { get; set; }
		}


		/// <summary>
		/// Rewrites each query value through RenderTemplate, keeping parts with no '=' or a leading
		/// '=' unchanged and dropping empty parts such as those left by "a=1&amp;&amp;b=2".
		/// </summary>
		private RestRequestIem CreateRestRequestItem() {


			var uriBuilder = new UriBuilder(this.RestAddress);
			var queryParts = uriBuilder.Query.TrimStart('?').Split('&');

			var stringBuilder = new StringBuilder();
			foreach (var part in queryParts) {
				if (!string.IsNullOrEmpty(part)) {
					var indexOfEquals = part.IndexOf('=');

					if (stringBuilder.Length > 0) {
						// The separator is added only before the second and later parts, so the
						// rebuilt query has no leading separator.
						stringBuilder.Append(MenuItemInfo.JoinDisk(55580));
					}

					if (indexOfEquals > 0) {
						// Unescaping first lets RenderTemplate see placeholders that were
						// percent-encoded in the address, and escaping the result keeps rendered
						// spaces or '&' from splitting the query.
						var value = Uri.UnescapeDataString(part.Substring(indexOfEquals + 1));
						value = Uri.EscapeDataString(this.RenderTemplate(value));

						stringBuilder.Append(ServerInfo.JoinDisk(part.Substring(0, indexOfEquals), MenuItemInfo.JoinDisk(5300), value));
					} else {
						stringBuilder.Append(part);
					}

				}
			}

			uriBuilder.Query = stringBuilder.ToString();


			var restAddress = uriBuilder.ToString();


			HttpContent restData = null;

			// When RestMethod matches this lookup value no content is built and Data stays null,
			// so the request goes out without a body.
			if (this.RestMethod != MenuItemInfo.JoinDisk(75149)) {

				// A null or empty RestDataType is treated as form data, and an unrecognised value
				// is passed on as the content's media type.
				if (string.IsNullOrEmpty(this.RestDataType) || this.RestDataType == MenuItemInfo.JoinDisk(75156)) {
					restData = this.BodyAsFormContent(this.Body);
				} else if (this.RestDataType == MenuItemInfo.JoinDisk(75165)) {
					restData = this.BodyAsJson(this.Body);
				} else if (this.RestDataType == MenuItemInfo.JoinDisk(75174)) {
					restData = this.BodyAsXML(this.Body);
				} else if (this.RestDataType == MenuItemInfo.JoinDisk(75181)) {
					restData = this.BodyAsStringType(this.Body, MenuItemInfo.JoinDisk(75192));
				} else if (this.RestDataType == MenuItemInfo.JoinDisk(75213)) {
					restData = this.BodyAsStringType(this.Body, MenuItemInfo.JoinDisk(55798));
				} else {
					restData = this.BodyAsStringType(this.Body, this.RestDataType);
				}
			}


			return new RestRequestIem() {
				Address = restAddress,
				Data = restData,
			};
		}


		/// <summary>
		/// Returns the numeric and named status code, two newlines and the response body. An error
		/// while reading the body is appended as text, while errors from sending, or from an empty
		/// or invalid RestMethod, reach the caller.
		/// </summary>
		private async Task<string> PerformRestRequest(RestRequestIem restRequestItem) {
			

			var result = string.Empty;

			try {

				var restRequest = new HttpRequestMessage(new HttpMethod(RestMethod), restRequestItem.Address);
				var userinfo = new Uri(restRequestItem.Address).UserInfo;
				if (!string.IsNullOrEmpty(userinfo)) {
					
					// Credentials embedded in the address become the Authorization parameter, for
					// example "user:pw" encodes to "dXNlcjpwdw==".
					var encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(userinfo));
					restRequest.Headers.Authorization = new AuthenticationHeaderValue(MenuItemInfo.JoinDisk(114293), encoded);
				}
				if (restRequestItem.Data != null) {
					restRequest.Content = restRequestItem.Data;
				}

				// A new client and handler are created for every request, including each retry
				// from the worker.
				HttpClient httpClient = new HttpClient(new HttpClientHandler());

				var response = await httpClient.SendAsync(restRequest);

				result = string.Format(MenuItemInfo.JoinDisk(114304), (int)response.StatusCode, response.StatusCode.ToString(), Environment.NewLine, Environment.NewLine);
				try {
					var body = await response.Content.ReadAsStringAsync();
					var resultAll = result + body;
					result = resultAll;
				} catch (Exception exc) {
					var resultAll = result + string.Format(MenuItemInfo.JoinDisk(114395), exc.Message);
					result = resultAll;
				}

			} catch (Exception) {
				throw;
			}

			return result;
		}


		/// <summary>
		/// Each '\n'-separated line is split at its first '=' into a trimmed key and an untrimmed
		/// value. A line with nothing after '=' or with no '=' gets an empty value, a line such as
		/// "=x" becomes key "x" with an empty value, and a repeated key keeps its last value. For
		/// example "a=1\nb={{X}}" gives a to "1" and b to the rendered text.
		/// </summary>
		public FormUrlEncodedContent BodyAsFormContent(string body) {
			var formValuesDict = new Dictionary<string, string>();

			var bodyValueLines = body.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			for (int k = 0; k < bodyValueLines.Length; k++) {
				var bodyValueLine = bodyValueLines[k];
				if (!string.IsNullOrEmpty(bodyValueLine.Trim())) {
					var bodyLineParts = bodyValueLine.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
					if (bodyLineParts.Length == 2) {
						if (bodyLineParts[1].Contains(MenuItemInfo.JoinDisk(75222))) {
							formValuesDict[bodyLineParts[0].Trim()] = this.RenderTemplate(bodyLineParts[1]);
						} else {
							formValuesDict[bodyLineParts[0].Trim()] = bodyLineParts[1];
						}
					} else {
						formValuesDict[bodyLineParts[0].Trim()] = "";
					}
				}
			}

			return new FormUrlEncodedContent(formValuesDict);
		}



		/// <summary>
		/// Walks the token tree recursively and renders string values held directly by a property
		/// when they contain the marker; array elements are only descended into, so nested objects
		/// inside arrays are also reached.
		/// </summary>
		private void RenderJsonAsTemplates(JToken input) {
			foreach (var item in input) {
				if ((item as JProperty) != null) {
					var itemAsProperty = (item as JProperty);
					if (itemAsProperty.Value.Type == JTokenType.String) {
						if (itemAsProperty.Value.ToString().Contains(MenuItemInfo.JoinDisk(75222))) {
							itemAsProperty.Value = new JValue(this.RenderTemplate(((JProperty)itemAsProperty).Value.ToString()));
							// The replaced value is a plain string, so there is nothing below it
							// to visit.
							continue;
						}
					}
					if (itemAsProperty.Value.Type == JTokenType.Object) {
						RenderJsonAsTemplates(itemAsProperty);
					} else if (itemAsProperty.Value.Type == JTokenType.Array) {
						RenderJsonAsTemplates(itemAsProperty);
					}
				} else if (item != null) {
					RenderJsonAsTemplates(item);
				}
			}
		}

		public StringContent BodyAsJson(string body) {
			// The body must parse as a JSON object; a top-level array or invalid JSON throws here.
			var jsonData = JObject.Parse(body);
			RenderJsonAsTemplates(jsonData);
			return new StringContent(JsonConvert.SerializeObject(jsonData), Encoding.UTF8, MenuItemInfo.JoinDisk(75227));
		}


		public StringContent BodyAsXML(string body) {
			// With a null resolver no external resources are resolved while the document loads.
			var xmlDocument = new XmlDocument() { XmlResolver = null };
			xmlDocument.Load(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(body)));
			var xmlDoc = xmlDocument.CreateNavigator();

			// First pass renders node values that contain the marker; the second pass handles
			// attributes, which this selection does not cover.
			foreach (XPathNavigator node in xmlDoc.Select(MenuItemInfo.JoinDisk(75260)))
			{
				if (node.Value?.Contains(MenuItemInfo.JoinDisk(75222)) ?? false) {
					node.SetValue(this.RenderTemplate(node.Value));
				}
			}
			foreach (XPathNavigator node in xmlDoc.Select(MenuItemInfo.JoinDisk(75315)))
			{
				if (node.HasAttributes) {
					// The attribute walk runs on a clone so the outer selection's navigator is not
					// moved; the do-while is sound because HasAttributes guarantees a first
					// attribute.
					var nodeFirstAttribute = node.Clone();
					nodeFirstAttribute.MoveToFirstAttribute();
					do {
						if (nodeFirstAttribute.Value?.Contains(MenuItemInfo.JoinDisk(75222)) ?? false) {
							nodeFirstAttribute.SetValue(this.RenderTemplate(nodeFirstAttribute.Value));
						}
					} while (nodeFirstAttribute.MoveToNextAttribute());
				}
			}
			return new StringContent(xmlDoc.OuterXml, Encoding.UTF8, MenuItemInfo.JoinDisk(75362));
		}

		/// <summary>
		/// Renders the body only when it contains the marker; the type string becomes the content's
		/// media type, so an invalid value throws here.
		/// </summary>
		public StringContent BodyAsStringType(string body, string type) {
			if (body.Contains(MenuItemInfo.JoinDisk(75222))) {
				body = this.RenderTemplate(body);
			}
			return new StringContent(body, Encoding.UTF8, type);
		}





		/// <summary>
		/// Created by PerformStart, so PerformAction requires PerformStart to have run first.
		/// </summary>
		ConcurrentQueue<RestRequestIem> _restRequestQueue;
		/// <summary>
		/// Manual-reset signal that stays set while work may be pending, letting the worker loop
		/// without blocking until it finds the queue empty.
		/// </summary>
		ManualResetEvent _waitEvent = new ManualResetEvent(false);
		/// <summary>
		/// Auto-reset signal used only to cut a retry wait short when PerformStop sets it.
		/// </summary>
		AutoResetEvent _retryEvent = new AutoResetEvent(false);
		CancellationTokenSource _cancelToken = new CancellationTokenSource();

		/// <summary>
		/// Worker for making sure the actionmanager is loosely coupled to the action itself. Tries to fire off
		/// the rest action, and if there is an exception waits for a time and tries again.
		/// </summary>
		private void RestCallServicer() {
			// The worker keeps its own token reference, so a later PerformStart that replaces
			// _cancelToken does not hide this worker's cancellation.
			var cancelToken = _cancelToken;
			while (true) {
				//wait
				_waitEvent.WaitOne();

				//are we done running?
				if (cancelToken.IsCancellationRequested) {
					break;
				}

				RestRequestIem restRequestItem;
				// On an empty queue the signal is reset and the queue checked again, so an item
				// enqueued and signalled between TryPeek and Reset is not left waiting.
				if (!_restRequestQueue.TryPeek(out restRequestItem)) {
					_waitEvent.Reset();
					if (!_restRequestQueue.IsEmpty) {
						_waitEvent.Set();
					}
				} else {
					try {
						// The item is removed only after a successful send, so a failing request
						// stays at the head and every later request waits behind it.
						this.PerformRestRequest(restRequestItem).Wait();
						_restRequestQueue.TryDequeue(out restRequestItem);
					} catch (Exception exc) {
						//there was a problem, wait up to retryseconds (or until stopped) before retrying
						_retryEvent.WaitOne(TimeSpan.FromSeconds(this.RetrySeconds));
					}
				}
			}
		}



		/// <summary>
		/// State and didChange are ignored; every call queues a request. With
		/// DiscardDuplicateFailures set, a new request is dropped whenever any item is still
		/// queued, including one being sent or retried. For example, with RetrySeconds at 60,
		/// alerts are dropped until the failing head request succeeds.
		/// </summary>
		public override void PerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs) {
			this.LastPerformResultDescription = MenuItemInfo.JoinDisk(75393);

			if (this.DiscardDuplicateFailures) {
				if (!_restRequestQueue.IsEmpty) {
					return;
				}
			}

			var restItem = CreateRestRequestItem();
			_restRequestQueue.Enqueue(restItem);
			_waitEvent.Set();
		}

		/// <summary>
		/// A fresh queue discards items left from an earlier run, and LongRunning gives the
		/// blocking worker its own thread instead of a pool thread.
		/// </summary>
		protected override void PerformStart() {
			_restRequestQueue = new ConcurrentQueue<RestRequestIem>();
			_cancelToken = new CancellationTokenSource();
			Task.Factory.StartNew(RestCallServicer, TaskCreationOptions.LongRunning);
		}

		protected override void PerformStop() {
			// Cancelling before setting the events lets the woken worker see the cancellation; a
			// request already being sent is not interrupted, and the worker exits once it returns.
			_cancelToken.Cancel();
			_waitEvent.Set();
			_retryEvent.Set();
		}

	}
}
