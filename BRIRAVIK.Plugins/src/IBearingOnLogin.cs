/*
 * Declares a single parameterless OnLogin method with no return value.
 */
namespace BRIRAVIK.Plugins
{
   public interface IBearingOnLogin
    {
       void OnLogin();
    }
}
