/*
 * Graph settings and the user fields read from Graph; the controller passes id to ARM.
 */
namespace WVD_SessionHostLauncher.Models
{
    public class WebOptions
    {
        public string GraphApiUrl { get; set; }
    }

    public class GraphUserInfo
    {
        public string id { get; set; }
        public string userPrincipalName { get; set; }
    }
}
