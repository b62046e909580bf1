/*
 * Posts one command or a batch of commands to a device URL as form fields, and turns the XML reply
 * into a Response, or into typed objects through XMLMethods. Each reply refreshes the process-wide
 * fisCatStatus before it is checked, so the status matches the last reply even when the call then
 * throws. Failures come in layers: FisCatPostException for transport or HTTP errors,
 * FisCatResponseException for an unreadable reply, FisCatRequestException for a non-zero error
 * code, and FisCatStatusException for a wrong-command or failed-command flag.
 */
using VelleLia.Entity;
using VelleLia.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace VelleLia.Calls
{
    /// <summary>
    /// Sends the commands to the device's HTTP interface and reads its Response XML.
    /// </summary>
    public class FisCatCall
    {
        /// <summary>
        /// Device URL used by the constructors that take no connection string.
        /// </summary>
        public const string DefaultConnectionString = "http://127.0.0.1:8080/";

        /// <summary>
        /// Shared by every instance in the process and refreshed from the Status of every reply.
        /// The ExtraData flags are kept by the refresh.
        /// </summary>
        public static FisCatStatus fisCatStatus = new FisCatStatus();

        /// <summary>
        /// One HttpClient is reused by every instance that is not given its own, so connections are
        /// shared across calls.
        /// </summary>
        private static readonly HttpClient sharedClient = new HttpClient();

        private readonly string connectionstring;
        private readonly HttpClient client;

        public FisCatCall() : this(DefaultConnectionString, sharedClient) { }

        public FisCatCall(string connectionstring) : this(connectionstring, sharedClient) { }

        public FisCatCall(HttpClient client) : this(DefaultConnectionString, client) { }

        public FisCatCall(string connectionstring, HttpClient client)
        {
            this.connectionstring = connectionstring;
            // A null client falls back to the shared one, so client is never null.
            this.client = client ?? sharedClient;
        }

        /// <summary>
        /// Only the conversion is wrapped here. Errors from the post and the checks of
        /// CommandAsync(command) pass through with their own exception types.
        /// </summary>
        protected async Task<T> CommandAsync<T>(string command) where T : new()
        {
            Response response = await CommandAsync(command);
            try
            {
                return XMLMethods.ResponsData_to_Class<T>(response);
            }
            catch (Exception e)
            {
                throw new FisCatResponseException("FisCat response data can't be read as " + typeof(T).Name, e);
            }
        }

        protected async Task<List<T>> CommandAsync<T>(List<string> commands) where T : new()
        {
            Response response = await CommandAsync(commands);
            try
            {
                return XMLMethods.ResponsesData_to_Class<T>(response);
            }
            catch (Exception e)
            {
                throw new FisCatResponseException("FisCat response data can't be read as a list of " + typeof(T).Name, e);
            }
        }

        protected async Task<Response> CommandAsync(string command)
        {
            // A single command is sent as a batch of one, so both paths go through the same
            // checks.
            return await CommandAsync(new List<string> { command });
        }

        protected async Task<Response> CommandAsync(List<string> commands)
        {
            // The commands arrive already escaped (& as %26, + for a space), so the form body is
            // not encoded again. A batch sends one command= field per command.
            List<string> fields = commands.Select(x => "command=" + x).ToList();
            // Each field is logged before the post, so it is recorded even when the post fails.
            foreach (string field in fields)
            {
                await Logger.Log(field);
            }

            string text;
            try
            {
                // For the commands A and B, the body is command=A&command=B.
                using (var content = new StringContent(string.Join("&", fields), Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (HttpResponseMessage reply = await client.PostAsync(connectionstring, content))
                {
                    reply.EnsureSuccessStatusCode();
                    // The body is read as bytes and decoded as UTF-8, whatever charset the reply
                    // declares.
                    text = Encoding.UTF8.GetString(await reply.Content.ReadAsByteArrayAsync());
                }
            }
            catch (Exception e)
            {
                throw new FisCatPostException("FisCat post failed to " + connectionstring, e);
            }

            Response response;
            try
            {
                response = XMLMethods.XMLString_to_Class<Response>(text);
                fisCatStatus.RefreshDataWithResponseStatus(response.Status);
            }
            catch (Exception e)
            {
                throw new FisCatResponseException("FisCat response is not a readable Response", e);
            }

            int code;
            // An empty error code, or one that parses to zero such as 0 or 00, means success;
            // anything else throws, including text that is not a number. The message lists each
            // command only up to its first tab, so a command X<tab>1 appears as X.
            if (!string.IsNullOrWhiteSpace(response.ErrorCode) && !(int.TryParse(response.ErrorCode.Trim(), out code) && code == 0))
            {
                throw new FisCatRequestException(response.ErrorCode.Trim(), "error code " + response.ErrorCode.Trim() + " for " + string.Join(", ", commands.Select(x => x.Split('\t')[0])));
            }

            // These flags are checked after the error code, so a non-zero code is reported in
            // place of them.
            if (fisCatStatus.IsWrongCommand || fisCatStatus.IsCommandExecuteFailed)
            {
                throw new FisCatStatusException("FisCat status " + response.Status + ": " + (fisCatStatus.IsWrongCommand ? "wrong command" : "command execution failed"));
            }

            return response;
        }
    }
}
