/*
 * Selects whether unfit entry names throw, get rewritten or are skipped.
 */
namespace StfsSharp.Models;

public enum ExtractNamePolicy
{
	Reject,
	Sanitize,
	Skip
}
