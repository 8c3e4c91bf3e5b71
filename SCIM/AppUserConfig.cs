/*
 * Startup hook that has ConfigManager create its default configuration.
 */
namespace SCIM
{
	public class AppUserConfig {

		public static void Initialize() {
     
            ConfigManager.CreateDefault();
        }
    
	}
}
