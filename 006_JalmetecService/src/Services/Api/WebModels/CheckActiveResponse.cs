/*
 * Holds two nullable flags, so a reply can leave Active or Uninstalled unknown. The two-argument
 * constructor sets both.
 */
namespace Jalmetec.Service.Services.Api.WebModels
{
    public class CheckActiveResponse
    {
        public CheckActiveResponse() { }

        public CheckActiveResponse(bool? active, bool? uninstall)
        {
            Active = active;
            Uninstalled = uninstall;
        }

        public bool? Active { get; set; }

        public bool? Uninstalled { get; set; }
    }
}
