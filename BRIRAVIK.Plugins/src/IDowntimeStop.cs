/*
 * Declares OnDowntimeStop, a void method that receives a Downtime instance.
 */
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Plugins
{
   public interface IDowntimeStop
    {
       void OnDowntimeStop(Downtime downtime);
    }
}
