/*
 * Describes the view model of a paged calibration dialog for one input or output. Raw and
 * engineering low and high readings are held as nullable values next to a scale and offset.
 * Commands restart, finish or cancel, and two flags gate moving between pages.
 */
using BRIRAVIK.Common;
using BRIRAVIK.Services;

namespace BRIRAVIK.PressRecording.ViewModels
{
	public interface ICalibrateViewModel : ICloseable
	{
		IInputOutput InputOutput { get; }

		int PageIndex { get; set; }

		double? RawLow { get; set; }

		double? RawHigh { get; set; }

		double? EngLow { get; set; }

		double? EngHigh { get; set; }

		double Scale { get; set; }

		double Offset { get; set; }

		bool CanGoBackward { get; set; }

		bool CanGoForward { get; set; }

		DelegateCommand StartOverCommand { get; }

		DelegateCommand FinishCommand { get; }

		DelegateCommand CancelCommand { get; }
	}
}
