/*
 * Shape of a failed request's JSON body; only its message is read.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class ErrorResponse
    {
        public string ErrorMessage { get; set; }
    }
}
