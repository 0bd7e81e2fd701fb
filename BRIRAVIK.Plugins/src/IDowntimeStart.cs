/*
 * Declares OnDowntimeStart, a void method that receives a Downtime instance.
 */
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Plugins
{
   public interface IDowntimeStart
    {
       void OnDowntimeStart(Downtime downtime);
    }
}
