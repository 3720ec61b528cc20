/*
 * Passes when an HTTP GET to the configured URL returns a response without raising a WebException;
 * the request carries the current user's default credentials.
 */
using System.IO;
using System.ServiceProcess;
using System.Net;
namespace TaldaLio.NDiagnostics
{
    public class UrlTask : DiagnosticTask
    {
        public string Url
        {
            get;
            set;
        }
        public UrlTask(TaskGroup group, string name, string url)
        {
            this.taskGroup = group;
            Name = name;
            Url = url;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            Status = TaskStatus.Completed;
            Message = string.Empty;
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(Url);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Method = "GET";
            try
            {
                // The body is never read; getting a response at all is the whole check.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                }
            }
            catch(WebException webEx)
            {
                Status = TaskStatus.Error;
                // GetResponse throws WebException for error statuses such as 404 or 500 and for
                // connection failures, and the exception text becomes the message.
                Message = Message + (Message.Length > 0 ? "\n" : "") + webEx.Message;
            }
            return Message.Length == 0;
        }
    }
}
