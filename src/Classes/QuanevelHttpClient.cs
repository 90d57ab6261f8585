using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// The one HttpClient the app talks to the Quanevel Mobile server with. ServerAddress is set by
    /// LoginFragment and stays null until then.
    /// </summary>
    public class QuanevelHttpClient : HttpClient
    {
        private static QuanevelHttpClient _instance;

        public Uri ServerAddress { get; set; }

        public static QuanevelHttpClient Instance(Context context)
        {
            return _instance ??= new QuanevelHttpClient();
        }

        /// <summary>
        /// The app blocks on .Result for these on the UI thread, so they must not resume on it.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string requestUri)
        {
            return PostAsync(requestUri, null);
        }

        public Task<HttpResponseMessage> PutAsync(string requestUri)
        {
            return PutAsync(requestUri, null);
        }

        /// <summary>
        /// Reports an unexpected error to the server with its full text, encoded for the query
        /// string. It never throws: false means the report did not arrive.
        /// </summary>
        public async Task<bool> PostClientExceptionAsync(Exception exception)
        {
            try
            {
                var response = await PostAsync($"{ServerAddress}ClientException?ErrorMessage={Uri.EscapeDataString(exception.ToString())}").ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
