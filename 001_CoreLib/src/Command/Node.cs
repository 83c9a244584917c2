/*
 * Sends a report as a multipart form POST to a fixed address and returns the response body text.
 * The form carries a name/value line, free content, the platform and version from ActivatorQueue,
 * and a block joined from prefix, lines and suffix. Each attachment is added as a file part. A
 * non-success status raises HttpRequestException.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CoreLib
{
    public class Node
    {

        /// <summary>
        /// Attachment for the upload: raw bytes plus the form field name and the file name sent
        /// with them.
        /// </summary>
        public class SymbolLoader
        {

            public SymbolLoader(byte[] content, string Name, string FileName)
            {
                this.Content = content;
                this.Name = Name;
                this.FileName = FileName;
            }

            public byte[] Content { get; private set; }

            public string Name { get; private set; }

            public string FileName { get; private set; }
        }

        public static async Task<string> JoinDisk(ActivatorQueue version, string prefix, string name, string value, string content, string suffix, string[] lines,
            SymbolLoader[] attachments, System.Threading.CancellationToken cancellationToken)
        {
            // Null lines and attachments become empty arrays, so the join and the attachment loop
            // below run without checks.
            if (lines == null)
            {
                lines = new string[0];
            }

            if (attachments == null)
            {
                attachments = new SymbolLoader[0];
            }


            // A new HttpClient is created for each call and disposed with the form content when
            // the call ends.
            using (var httpClient = new System.Net.Http.HttpClient())
            using (var multipartFormData = new System.Net.Http.MultipartFormDataContent())
            {
                multipartFormData.Add(new System.Net.Http.StringContent(string.Format(MenuItemInfo.JoinDisk(110820), name, value), Encoding.UTF8, MenuItemInfo.JoinDisk(75192)), MenuItemInfo.JoinDisk(110839));
                multipartFormData.Add(new System.Net.Http.StringContent(content, Encoding.UTF8, MenuItemInfo.JoinDisk(75192)), MenuItemInfo.JoinDisk(110856));
                multipartFormData.Add(new System.Net.Http.StringContent(version.Platform, Encoding.UTF8, MenuItemInfo.JoinDisk(75192)), MenuItemInfo.JoinDisk(43));
                multipartFormData.Add(new System.Net.Http.StringContent(version.ToString(), Encoding.UTF8, MenuItemInfo.JoinDisk(75192)), MenuItemInfo.JoinDisk(76488));
                // One text part joins three pieces: the prefix after a fixed label, all lines
                // joined together, and the suffix after another fixed label.
                multipartFormData.Add(new System.Net.Http.StringContent(string.Join(MenuItemInfo.JoinDisk(45938), new string[] { MenuItemInfo.JoinDisk(110871) + prefix, string.Join(MenuItemInfo.JoinDisk(311), lines), MenuItemInfo.JoinDisk(110894) + suffix }), Encoding.UTF8, MenuItemInfo.JoinDisk(75192)),
                    MenuItemInfo.JoinDisk(110925));

                foreach (SymbolLoader logData in attachments)
                {
                    multipartFormData.Add(new System.Net.Http.ByteArrayContent(logData.Content), logData.Name, logData.FileName);
                }

                multipartFormData.Headers.ContentType.CharSet = MenuItemInfo.JoinDisk(110934);

                var requestMessage = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, MenuItemInfo.JoinDisk(110945)) { Content = multipartFormData };
                // The header value is a fixed prefix followed by the Base64 encoding of a fixed
                // string.
                requestMessage.Headers.Add(MenuItemInfo.JoinDisk(111022), MenuItemInfo.JoinDisk(111049) + System.Convert.ToBase64String(Encoding.ASCII.GetBytes(MenuItemInfo.JoinDisk(111062))));
                requestMessage.Headers.Add(MenuItemInfo.JoinDisk(111111), string.Concat(version.Platform, MenuItemInfo.JoinDisk(1708), version.ToString()));

                // The cancellation token applies to sending. The body read that follows does not
                // receive it.
                var response = await httpClient.SendAsync(requestMessage, cancellationToken);
                string responseJson = await response.Content.ReadAsStringAsync();

                // The body is read before this check, but on failure only the status code and
                // reason phrase reach the exception.
                if (!response.IsSuccessStatusCode)
                {
                    throw new System.Net.Http.HttpRequestException(MenuItemInfo.JoinDisk(111132) + response.StatusCode + MenuItemInfo.JoinDisk(182) + response.ReasonPhrase);
                }
                return responseJson;
            }
        }
    }
}
