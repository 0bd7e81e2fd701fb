/*
 * Declares the shared contracts for press channels. They cover the kind of signal a channel
 * carries and the template shapes a curve can be checked against. They also list what templates
 * and calibrated inputs or outputs must expose, including tag names and XML output.
 */
using System;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording
{
	public enum InputOutputType
	{
		Pressure,
		Distance,
		GenericOutput
	}

	public enum TemplateType
	{
		None = 0,
		AarWheelTemplate = 1,
		En13260Template = 2,
		Rectangular = 3
	}

	public interface ITemplate
	{
		DataPointList TemplateData { get; set; }

		bool IsTemplateMisfit(DataPointList chartData, bool detectionEnabled);
	}

	public interface IInputOutput
	{
		string Name { get; set; }

		bool InvertScale { get; set; }

		double Scale { get; set; }

		double Offset { get; set; }

		string CalibrationInstructionName { get; set; }

		InputOutputType Type { get; }

		string ScaleTagName { get; set; }

		string OffsetTagName { get; set; }

		string RawValueTagName { get; set; }

		string EngValueTagName { get; set; }

		string ToXml();
	}
}
