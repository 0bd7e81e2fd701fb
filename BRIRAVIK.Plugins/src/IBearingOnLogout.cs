/*
 * Declares a single parameterless OnLogout method with no return value.
 */
namespace BRIRAVIK.Plugins
{
   public interface IBearingOnLogout
    {
       void OnLogout();
    }
}
