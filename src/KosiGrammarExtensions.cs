using Irony.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// Extension methods for the KosiGrammar.
/// </summary>
public static class KosiGrammarExtensions
{
    /// <summary>
    /// The CheckSyntax parses an source code and returns if the parsing was successful or an error was thrown.
    /// </summary>
    /// <param name="grammar">Object of the KosiGrammar</param>
    /// <param name="sourceCode">Inputstring of the Kosi source code</param>
    /// <param name="errors">output list of errors</param>
    /// <returns>True if the source code was parsed and uses the supported language version</returns>
    public static bool CheckSyntax(this KosiGrammar grammar, string sourceCode, out List<string> errors)
    {
        errors = new List<string>();
        // A new LanguageData and Parser are built on every call, so the grammar is analysed again
        // each time.
        Parser parser = new Parser(new LanguageData(grammar));
        ParseTree tree = parser.Parse(sourceCode);

        if (tree.Status == ParseTreeStatus.Error)
        {
            foreach (var message in tree.ParserMessages)
            {
                // Irony reports zero-based positions, so one is added to give line and column
                // numbers that a person reads.
                errors.Add($"{message} at line {message.Location.Line + 1}, column {message.Location.Column + 1}");
            }
        }

        if (tree.Root is not null)
        {
            string version = string.Empty;

            // Walks down from PACKAGE through METADATA to METADATA_LIST, whose children are
            // METADATA_ITEM nodes each wrapping a single concrete item.
            foreach (ParseTreeNode? node in tree.Root.ChildNodes[0].ChildNodes[0].ChildNodes)
            {
                ParseTreeNode? childNode = node.ChildNodes.FirstOrDefault();
                if (childNode.Term.Name == "LANGUAGEVERSION")
                {
                    // Child 2 is the STRING after the keyword and the equals sign. If the version
                    // appears more than once, the last value wins.
                    version = childNode.ChildNodes[2].Token.ValueString;
                }
            }

            var attr = typeof(KosiGrammar).GetCustomAttribute<LanguageAttribute>(false);
            // The version must equal the one in the Language attribute on KosiGrammar exactly. A
            // file with no languageversion leaves version empty and fails this check.
            if (attr.Version != version)
            {
                errors.Add($"KOSI Language version {version} not supportet! please use {attr.Version}");
                return false;
            }
        }

        // Without a root the parse failed, so false is returned and the parser messages collected
        // above are the errors.
        return tree.Root is not null;
    }

    /// <summary>
    /// GetRoot parses an source code and returns the tree node.
    /// </summary>
    /// <param name="grammar">Object of the KosiGrammar</param>
    /// <param name="sourceCode">Inputstring of the Kosi source code</param>
    /// <returns>ParseTreeNode</returns>
    public static ParseTreeNode? GetRoot(this KosiGrammar grammar, string sourceCode)
    {
        Parser? parser = new Parser(new LanguageData(grammar));
        ParseTree? tree = parser.Parse(sourceCode);

        return tree.Root;
    }

    /// <summary>
    /// ContainsNode seeches for an ParseTreeNode in an input SourceCode
    /// </summary>
    /// <param name="grammar">Object of the KosiGrammar</param>
    /// <param name="sourceCode">Inputstring of the Kosi source code</param>
    /// <param name="search">String of the NonTerminal to search for</param>
    /// <returns>Boolean if the Node exists</returns>
    public static bool ContainsNode(this KosiGrammar grammar, string sourceCode, string search)
    {
        Parser? parser = new Parser(new LanguageData(grammar));
        ParseTree? tree = parser.Parse(sourceCode);

        // A source that does not parse has no root, and so no such node.
        foreach (ParseTreeNode? node in tree.Root?.ChildNodes ?? new ParseTreeNodeList())
        {
            // Matches only direct children of the root that wrap exactly one node with the given
            // term name.
            if (node.ChildNodes.Count == 1 && node.ChildNodes[0].Term.Name == search)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recursive method to walk down the source tree
    /// </summary>
    /// <param name="node">Current tree node</param>
    /// <param name="level">tree level</param>
    public static void DisplayTree(ParseTreeNode node, int level)
    {
        // Create an indentation string.
        for (int i = 0; i < level; i++)
        {
            Console.Write("  ");
        }

        // Display node and continue recursive.
        Console.WriteLine(node);
        foreach (var child in node.ChildNodes)
        {
            DisplayTree(child, level + 1);
        }
    }

    /// <summary>
    /// ToYamlString is the start of the conversion to yaml of the source code
    /// </summary>
    /// <param name="node">Current tree node</param>
    /// <param name="level">Tree level</param>
    /// <param name="addIncludes">Bool add includes to yaml string</param>
    /// <param name="debug">write result to stdout</param>
    /// <returns>yaml string</returns>
    public static string ToYamlString(this ParseTreeNode node, int level, bool addIncludes, bool debug = false)
    {
        var buffer = new StringBuilder();
        // Irony renders a non-terminal node by its term name, which is what the cases below match
        // on.
        var nodeType = node.ToString();

        switch (nodeType)
        {
            case "METADATA_ITEM":
                // Metadata items end their own line here, while the other sections already end
                // each line they emit.
                buffer.AppendLine(MetadataItemToYaml(node));
                if (debug)
                {
                    Console.WriteLine(MetadataItemToYaml(node));
                }

                break;
            case "FILE_INCLUDES":
                buffer.Append(FileIncludesToYaml(node));
                if (debug)
                {
                    Console.WriteLine(FileIncludesToYaml(node));
                }

                break;
            case "CONTAINER_INCLUDES":
                // When a files section was written earlier, addIncludes should be false, so the
                // includes key is not emitted twice.
                buffer.Append(ContainerIncludesToYaml(node, addIncludes));
                if (debug)
                {
                    Console.WriteLine(ContainerIncludesToYaml(node, addIncludes));
                }

                break;
            case "INSTALL":
                // The node's children are still visited after its YAML is written, but none of
                // them match a case, so nothing is emitted twice.
                buffer.Append(OperationToYaml(node, 0, "installation"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "installation"));
                }

                break;
            case "UPDATE":
                buffer.Append(OperationToYaml(node, 0, "update"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "update"));
                }

                break;
            case "DELETE":
                buffer.Append(OperationToYaml(node, 0, "delete"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "delete"));
                }

                break;
        }

        // Iterate over child nodesand continue recursive.
        foreach (var child in node.ChildNodes)
        {
            buffer.Append(ToYamlString(child, level + 1, addIncludes, debug));
        }

        return buffer.ToString();
    }

    // Private methods

    private static string MetadataItemToYaml(ParseTreeNode node)
    {
        var nodeName = node.ChildNodes.First().ToString();
        string nodeValue;
        if (nodeName == "NAME")
        {
            nodeValue = string.Empty;
            // The name arrives as one token per character, so the token texts are joined back into
            // a single string.
            foreach (ParseTreeNode? name in node.ChildNodes[0].ChildNodes[3].ChildNodes)
            {
                nodeValue += name.Token.Text;
            }
        }
        else
        {
            nodeValue = node.ChildNodes[0].ChildNodes[2].Token.ValueString;
        }

        string yamlString = nodeName.ToLower() + ": \"" + nodeValue + "\"";

        if (nodeName == "LANGUAGEVERSION")
        {
            // The language version is written as a YAML comment, so it is kept for reference
            // without becoming a manifest key.
            yamlString = "# " + nodeName.ToLower() + ": \"" + nodeValue + "\"";
        }

        return yamlString;
    }

    private static string FileIncludesToYaml(ParseTreeNode node)
    {
        var yamlString = "includes:" + Environment.NewLine + Indent(1) + "files:" + Environment.NewLine;

        foreach (var containerDef in node.ChildNodes[3].ChildNodes)
        {
            var contChildren = containerDef.ChildNodes[0];
            var contStrings = containerDef.ChildNodes[2];
            // The raw token text keeps its surrounding quotes, so each path is written as a quoted
            // YAML scalar.
            yamlString += Indent(2) + contChildren.Token.Text + ": " + contStrings.Token.Text +
                          Environment.NewLine;
        }

        return yamlString;
    }

    public static string ContainerIncludesToYaml(ParseTreeNode node, bool addIncludes)
    {
        var yamlString = string.Empty;
        if (addIncludes)
        {
            yamlString += "includes:" + Environment.NewLine;
        }

        yamlString += Indent(1) + "containers:" + Environment.NewLine;

        foreach (var containerDef in node.ChildNodes[3].ChildNodes)
        {
            var contChildren = containerDef.ChildNodes[0];
            // Children 3, 5 and 7 are the three strings inside the brackets; the even positions
            // hold the bracket and comma terms.
            var registry = containerDef.ChildNodes[3].Token.ValueString;
            var image = containerDef.ChildNodes[5].Token.ValueString;
            var tag = containerDef.ChildNodes[7].Token.ValueString;
            yamlString += Indent(2) + contChildren.Token.Text + ":" + Environment.NewLine +
            Indent(3) + "registry: \"" + registry + "\"" + Environment.NewLine +
            Indent(3) + "image: \"" + image + "\"" + Environment.NewLine +
            Indent(3) + "tag: \"" + tag + "\"" + Environment.NewLine;
        }

        return yamlString;
    }

    private static string OperationToYaml(ParseTreeNode node, int level, string operation)
    {
        string yamlString = operation + ":" + Environment.NewLine;
        // Child 0 is the install, update or delete keyword, and child 1 is the TASKS block.
        ParseTreeNode? node2 = node.ChildNodes[1];

        return yamlString + TasksToYaml(node2, level);
    }

    private static string TasksToYaml(ParseTreeNode node, int level)
    {
        var yamlString = Indent(level + 1) + "tasks:" + Environment.NewLine;
        // Child 1 of TASKS is the TASK_LIST between the braces.
        foreach (var task in node.ChildNodes[1].ChildNodes)
        {
            ParseTreeNode? taskChildNode = task.ChildNodes[0];
            switch (taskChildNode.Term.Name)
            {
                case "TASK_STANDARD":
                    yamlString += TaskStandardToYaml(taskChildNode, level);
                    break;
                case "TASK_NESTED_1":
                    yamlString += TaskNested1ToYaml(taskChildNode, level);
                    break;
                case "TASK_NESTED_2":
                    yamlString += TaskNested2ToYaml(taskChildNode, level);
                    break;
            }
        }

        return yamlString;
    }

    private static string TaskStandardToYaml(ParseTreeNode node, int level)
    {
        var yamlString = string.Empty;
        var taskName = node.ChildNodes[0].ChildNodes[0].Token.ValueString;
        yamlString += Indent(level + 2) + "- " + taskName + ":" + Environment.NewLine;

        // This reads the PARAMETER_LIST inside the parentheses; a task written with empty
        // parentheses has none, and its task is written without parameters.
        foreach (ParseTreeNode? param in node.ChildNodes[1].ChildNodes[1].ChildNodes.SelectMany(list => list.ChildNodes))
        {
            string paramName = param.ChildNodes[0].Token.ValueString;
            string paramValue = param.ChildNodes[2].ChildNodes[0].Token.ValueString;
            // Values containing YAML indicator characters are quoted so they are read as plain
            // strings, for example a/b becomes "a/b".
            if (ContainSpecialCharacter(paramValue))
            {
                paramValue = "\"" + paramValue + "\"";
            }

            yamlString += Indent(level + 4) + paramName + ": " + paramValue + Environment.NewLine;
        }

        return yamlString;
    }

    private static bool ContainSpecialCharacter(string value) => new string[] { "{", "}", "&", ":", "*", "#", "?", "|", "-", "<", ">", "=", "!", "%", "@", "/" }.Any(value.Contains);

    private static string TaskNested1ToYaml(ParseTreeNode node, int level)
    {
        var yamlString = string.Empty;
        var taskName = node.ChildNodes[0].ChildNodes[0].Token.ValueString;
        yamlString += Indent(level + 2) + "- " + taskName + ":" + Environment.NewLine;

        foreach (ParseTreeNode? param in node.ChildNodes[1].ChildNodes[1].ChildNodes.SelectMany(list => list.ChildNodes))
        {
            string paramName = param.ChildNodes[0].Token.ValueString;
            string paramValue = param.ChildNodes[2].ChildNodes[0].Token.ValueString;
            if (ContainSpecialCharacter(paramValue))
            {
                paramValue = "\"" + paramValue + "\"";
            }

            yamlString += Indent(level + 4) + paramName + ": " + paramValue +
                          Environment.NewLine;
        }

        // add var
        if (node.ChildNodes.Count == 4 && node.ChildNodes[2].ChildNodes.Count != 0)
        {
            var varName = node.ChildNodes[2].ChildNodes[0].Token.ValueString;
            yamlString += Indent(level + 4) + varName + ": " +
                          Environment.NewLine;
            yamlString += TasksToYaml(node.ChildNodes[3], level + 4);
        }
        else
        {
            yamlString += TasksToYaml(node.ChildNodes[3], level + 3);
        }

        return yamlString;
    }

    private static string TaskNested2ToYaml(ParseTreeNode node, int level)
    {
        var yamlString = string.Empty;
        var taskName = node.ChildNodes[0].ChildNodes[0].Token.ValueString;
        // Written without a leading dash and with a deeper indent than the dash entries above, so
        // it continues the mapping of the enclosing list item.
        yamlString += Indent(level + 4) + taskName + ":" + Environment.NewLine;

        yamlString += TasksToYaml(node.ChildNodes[1], level + 4);
        return yamlString;
    }

    /// <summary>
    /// Returns a number of spaces as string
    /// </summary>
    /// <param name="level">Indentation level</param>
    /// <param name="spaces">Spaces to indent</param>
    /// <returns>string of spaces</returns>
    private static string Indent(int level, int spaces = 2)
    {
        // With the default of two spaces, level 3 gives six spaces.
        return new string(' ', level * spaces);
    }
}
