/*
 * Whether log files are sent with feedback, and whether plain or zipped.
 */
namespace Eltador.ViewModels.Feedback;

public enum LogFileAction
{
	DontSend,
	SendPlain,
	SendZipped
}
