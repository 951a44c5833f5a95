using System.Text;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Gradle.Fallback.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;

namespace Peldera.SourceResolver.Gradle.Fallback.Parser;

/// <summary>
/// Parser for gradle build
/// </summary>
public sealed class GradleParserService : IGradleParserService
{
	private readonly IPreProcessor _commentsPreProcessor;

	// used to remove all whitespaces from the beginning of the lines
	private const string WhiteSpacesAtBeginOfLineRegex = @"^ +";

	// used to remove all whitespaces from the end of the lines
	private const string WhiteSpacesAtEndOfLineRegex = @" +$";

	// used to remove all empty lines
	private const string EmptyLineRegex = @"^\n";

	public GradleParserService(IIndex<string, IPreProcessor> preProcessors)
	{
		_commentsPreProcessor = preProcessors["CommentsPreProcessor"];
	}

	/// <summary>
	/// Parses the input <paramref name="fileContent"/> and transforms into a tree structure
	/// that could be used to navigate for blocks(<see cref="GradleNode"/> of the gradle build
	/// </summary>
	/// <param name="fileContent">Gradle build content</param>
	/// <returns><see cref="GradleNode"/> Representing the parsed string</returns>
	public GradleNode Parse(string fileContent)
	{
		fileContent = CleanFileContent(fileContent);

		var sr = new StringReader(fileContent);
		var root = new GradleNode("RootNode");
		var current = root;

		var buffer = new StringBuilder();
		// Flag that indicates if the parser found a node
		var hasFoundOpenNode = false;
		var hasNewLine = false;

		// Reads character by character until EOF
		while (sr.Peek() > 0)
		{
			var currentChar = (char)sr.Read();

			switch (currentChar)
			{
				// A line break marks the end of a line; tabs and carriage returns are skipped.
				case '\n':
					if(hasFoundOpenNode)
						continue;
					var newLineNodeName = FormatString(buffer);
					if (string.IsNullOrEmpty(newLineNodeName)) continue;
					hasNewLine = true;
					continue;
				case '\t':
					continue;
				case '\r':
					continue;
				// A new node was found
				case '{':
					var openNodeName = FormatString(buffer);
					if (string.IsNullOrEmpty(openNodeName)) continue;
					hasFoundOpenNode = true;
					hasNewLine = false;
					continue;
				// An end node was found. We should navigate to the parent node
				case '}':
					var endNodeName = FormatString(buffer);
					if (!string.IsNullOrEmpty(endNodeName))
					{
						var terminalNode = new GradleNode(endNodeName, current);
						current.AppendChildNode(terminalNode);
						buffer = new StringBuilder();
						hasNewLine = false;
					}

					if (hasFoundOpenNode)
						hasFoundOpenNode = false;
					else
						current = current.GetParent() ?? root;
					continue;
				default:
					var defaultNodeName = FormatString(buffer);
					// We found a new child for the current node
					if (hasFoundOpenNode)
					{
						var childNode = new GradleNode(defaultNodeName, current);
						current.AppendChildNode(childNode);
						current = childNode;
						buffer = new StringBuilder();
						hasFoundOpenNode = false;
					}
					else if (hasNewLine)
					{
						var childNode = new GradleNode(defaultNodeName, current);
						current.AppendChildNode(childNode);
						buffer = new StringBuilder();
						hasNewLine = false;
					}
					
					break;
			}

			buffer.Append(currentChar);
		}

		return root;
	}


	/// <summary>
	/// Removes all comments, spaces and empty lines from the gradle build
	/// </summary>
	/// <param name="fileContent">Gradle build content</param>
	/// <returns>Clean gradle build</returns>
	private string CleanFileContent(string fileContent)
	{
		fileContent = _commentsPreProcessor.PreProcess(fileContent);
		fileContent = RemoveWhiteSpaces(fileContent);
		return RemoveEmptyLines(fileContent);
	}

	/// <summary>
	/// Remove empty lines from the gradle build
	/// </summary>
	/// <param name="fileContent">Gradle build content</param>
	/// <returns>Gradle build without empty lines</returns>
	private string RemoveEmptyLines(string fileContent)
	{
		return Regex.Replace(fileContent, EmptyLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Removes all spaces from the begin and end of the lines
	/// </summary>
	/// <param name="fileContent">Gradle build content</param>
	/// <returns> Gradle build without spaces at beginning and end of lines</returns>
	private string RemoveWhiteSpaces(string fileContent)
	{
		fileContent = Regex.Replace(fileContent, WhiteSpacesAtBeginOfLineRegex, string.Empty,
			RegexOptions.Multiline | RegexOptions.IgnoreCase);
		return Regex.Replace(fileContent, WhiteSpacesAtEndOfLineRegex, string.Empty,
			RegexOptions.Multiline | RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Formats the string for the buffer
	/// </summary>
	/// <param name="sb">String builder</param>
	/// <returns>The string from the builder after trimming</returns>
	private string FormatString(StringBuilder sb)
	{
		return sb.ToString().Trim();
	}
}
