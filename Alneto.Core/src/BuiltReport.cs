/*
 * Holds one built report as two strings, Markdown and HTML.
 */
namespace Alneto.Core;

public sealed record BuiltReport(string Markdown, string Html);
