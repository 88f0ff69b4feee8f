/*
 * A plain record of a login: the service URL, provider id and name, the user's id, email and
 * names, and the device id.
 */
using ServiceStack.Text;
using IdentityModel.OidcClient;
using System.Security.Claims;
using Synotec.Mobile.Models;

namespace Synotec.Mobile.Utils
{
	public class UserLoginInfo
	{
		public string ServiceURL { get; set; }
		public int ProviderId { get; set; }
		public string ProviderName { get; set; }
		public int UserId { get; set; }
		public string UserEmail { get; set; }
		public string UserFirstname { get; set; }
		public string UserLastname { get; set; }
		public string DeviceId { get; set; }
	}
}
