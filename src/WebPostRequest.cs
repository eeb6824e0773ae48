/*
 * Collects form fields and posts them to one address as a URL-encoded body, returning the reply as
 * text. Create it with the address, call Add once per field, then call GetResponse once, since the
 * single request object comes from the constructor.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;

namespace MelleMex
{
    /// <summary>
    /// Used to submit a HTTP Post request to a webserver.
    /// </summary>
    class WebPostRequest
    {
        /// <summary>
        /// Initializes a new POST request
        /// </summary>
        /// <param name="url">URL to your webserver handler i.e http://localhost/handler.ashx</param>
        public WebPostRequest(string url)
        {
            theRequest = WebRequest.Create(url);
            theRequest.Method = "POST";
            theQueryData = new ArrayList();
        }

        /// <summary>
        /// Only the value is percent-escaped, and null becomes empty; the key is written unchanged.
        /// Example: Add("name", "a b") stores name=a%20b. Repeated keys are all kept, in order.
        /// </summary>
        public void Add(string key, string value)
        {
            if(value == null)
            {
                value = String.Empty;
            }
            this.theQueryData.Add(String.Format("{0}={1}", key, System.Uri.EscapeDataString(value)));
        }

        public string GetResponse()
        {
            theRequest.ContentType = "application/x-www-form-urlencoded";
            // Create POST data.
            string strQuery = String.Join("&", (string[])theQueryData.ToArray(typeof(string)));
            theRequest.ContentLength = strQuery.Length;
            // Get the request stream.
            StreamWriter writeStream = new StreamWriter(theRequest.GetRequestStream());
            // Write the data to the request stream.
            writeStream.Write(strQuery);
            // Closing the writer flushes and ends the body before the response is requested.
            writeStream.Close();
            // A non-success HTTP status surfaces here as a WebException rather than a returned
            // string.
            theResponse = (HttpWebResponse)theRequest.GetResponse();
            StreamReader readStream = new StreamReader (theResponse.GetResponseStream());
            string response = readStream.ReadToEnd();
            readStream.Close();
            theResponse.Close();
            return response;
        }

        WebRequest theRequest;
        HttpWebResponse theResponse;
        ArrayList theQueryData;
    }
}
