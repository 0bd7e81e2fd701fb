/*
 * Reports whether the materials feature is installed by asking the located material service.
 */
namespace ShopManager.Helpers {
	using BRIRAVIK.Services;
	using BRIRAVIK.Services.Services.Interfaces;

	public static class FeatureHelper {

		#region Materials

		public static bool MaterialsFeatureInstalled {
			get {
				// When no service is registered, the result is false.
				return ServiceLocator.Instance.GetService<IMaterialService>()?.IsMaterialsFeatureInstalled() ?? false;
			}
		}

        #endregion
	}
}
