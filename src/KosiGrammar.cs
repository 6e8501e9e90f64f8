/*
 * Defines the grammar for kosi package sources, built with Irony. A source is a list of metadata
 * assignments, then an optional files block, an optional containers block, and finally the
 * operation blocks. Each operation block holds tasks, and tasks can nest inside other tasks. The
 * constructor first builds the terminals and then composes the nonterminals from them. The
 * position of each child in these rules is fixed, and the extension methods read values from the
 * tree by those index numbers.
 */
using Irony.Parsing;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// KosiGrammar ist used to parse kosi files.
/// It implements the Irony grammar syntax.
/// </summary>
[Language("kosi", "1.0.0", "Kosi grammar")]
public class KosiGrammar : Grammar
{
    /// <summary>
    /// Default Konstruktor of KosiGrammar.
    /// </summary>
    public KosiGrammar ()
        : base(true)
    {
        GrammarComments = "Kosi syntax helps to generate kosi package.yaml";

        // tokenNonTerminals.
        var DELIMETER = ToTerm(";");
        var ASSIGN = ToTerm("=");
        var CURLYBRACEOPEN = ToTerm("{");
        var CURLYBRACECLOSE = ToTerm("}");
        var BRACKOPEN = ToTerm("[");
        var BRACKCLOSE = ToTerm("]");
        var PARENTHESOPEN = ToTerm("(");
        var PARENTHESCLOSE = ToTerm(")");
        var COMMA = ToTerm(",");
        // QUOTE is used only by NAME, so a package name is written between quote tokens and is not
        // read as a STRING literal.
        var QUOTE = ToTerm("\"");

        var STRING = new StringLiteral("STRING", "\"", StringOptions.IsTemplate | StringOptions.AllowsAllEscapes);
        var STRING_PLUS = new NonTerminal("STRING_PLUS");
        STRING_PLUS.Rule = STRING;
        // A parameter value can be followed by ";", by "," or by nothing, so a="x", b="y" and
        // a="x" b="y" both parse.
        STRING_PLUS.Rule = STRING_PLUS.Rule + (DELIMETER | COMMA | Empty);

        // Matches a single character, so a name such as "my-pkg" becomes six tokens, and
        // MetadataItemToYaml joins them back together.
        var ALLOWED_CHAR = new RegexBasedTerminal("ALLOWED_CHAR", "[a-z]|[0-9]|[\\-]|[_]");
        var STRING_LOWERCASE = new NonTerminal("STRING_LOWERCASE");
        STRING_LOWERCASE.Rule = MakePlusRule(STRING_LOWERCASE, ALLOWED_CHAR);

        var VARIABLE = new IdentifierTerminal("VARIABLE");

        // COMMENT TERMINAL.
        var LINE_COMMENT = new CommentTerminal("LINE_COMMENT", "#", "\n", "\r\n");
        // Registered as a non-grammar terminal, so a "#" comment running to the end of the line
        // can appear anywhere without being part of any rule.
        NonGrammarTerminals.Add(LINE_COMMENT);

        // NonTerminals.
        var METADATA = new NonTerminal("METADATA");

        var LANGUAGEVERSION = new NonTerminal("LANGUAGEVERSION");
        // The children are keyword, "=", STRING and ";", so the version string is child index 2,
        // which is where CheckSyntax reads it.
        LANGUAGEVERSION.Rule = ToTerm("languageversion") + ASSIGN + STRING + DELIMETER;

        var APIVERSION = new NonTerminal("APIVERSION");
        APIVERSION.Rule = ToTerm("apiversion") + ASSIGN + STRING + DELIMETER;

        var NAME = new NonTerminal("NAME");
        // STRING_LOWERCASE is child index 3, after the keyword, "=" and the opening quote.
        NAME.Rule = ToTerm("name") + ASSIGN + QUOTE + STRING_LOWERCASE + QUOTE + DELIMETER;

        var DESCRIPTION = new NonTerminal("DESCRIPTION");
        DESCRIPTION.Rule = ToTerm("description") + ASSIGN + STRING + DELIMETER;

        var VERSION = new NonTerminal("VERSION");
        VERSION.Rule = ToTerm("version") + ASSIGN + STRING + DELIMETER;

        var DOCS = new NonTerminal("DOCS");
        DOCS.Rule = ToTerm("docs") + ASSIGN + STRING + DELIMETER;

        var LOGO = new NonTerminal("LOGO");
        LOGO.Rule = ToTerm("logo") + ASSIGN + STRING + DELIMETER;

        var METADATA_ITEM = new NonTerminal("METADATA_ITEM");
        METADATA_ITEM.Rule = APIVERSION | NAME | DESCRIPTION | VERSION | LANGUAGEVERSION | DOCS | LOGO;

        var METADATA_LIST = new NonTerminal("METADATA_LIST");
        // At least one metadata item is required, in any order; the grammar does not reject a key
        // that is repeated.
        METADATA_LIST.Rule = MakePlusRule(METADATA_LIST, METADATA_ITEM);
        METADATA.Rule = METADATA_LIST;

        var FILE_DEFINITION = new NonTerminal("FILE_DEFINITION");
        FILE_DEFINITION.Rule = VARIABLE + ASSIGN + STRING + DELIMETER;

        var FILE_LIST = new NonTerminal("FILE_LIST");
        FILE_LIST.Rule = MakePlusRule(FILE_LIST, FILE_DEFINITION);

        var FILE_INCLUDES = new NonTerminal("FILE_INCLUDES");
        FILE_INCLUDES.Rule = ToTerm("files") + ASSIGN + CURLYBRACEOPEN + FILE_LIST + CURLYBRACECLOSE;

        var CONTAINER_DEFINITION = new NonTerminal("CONTAINER_DEFINITION");
        // The three strings sit at child indices 3, 5 and 7, which are read as registry, image and
        // tag.
        CONTAINER_DEFINITION.Rule = VARIABLE + ASSIGN + BRACKOPEN + STRING + COMMA + STRING + COMMA + STRING + BRACKCLOSE + DELIMETER;

        var CONTAINER_LIST = new NonTerminal("CONTAINER_LIST");
        CONTAINER_LIST.Rule = MakePlusRule(CONTAINER_LIST, CONTAINER_DEFINITION);

        var CONTAINER_INCLUDES = new NonTerminal("CONTAINER_INCLUDES");
        CONTAINER_INCLUDES.Rule = ToTerm("containers") + ASSIGN + CURLYBRACEOPEN + CONTAINER_LIST + CURLYBRACECLOSE;

        var PLUGIN_NAME = new NonTerminal("PLUGIN_NAME");
        PLUGIN_NAME.Rule = VARIABLE;

        var PARAMETER_DEFINITION = new NonTerminal("PARAMETER_DEFINITION");
        PARAMETER_DEFINITION.Rule = VARIABLE + ASSIGN + STRING_PLUS;

        var PARAMETER_LIST = new NonTerminal("PARAMETER_LIST");
        PARAMETER_LIST.Rule = MakePlusRule(PARAMETER_LIST, PARAMETER_DEFINITION);

        var PARAMETER = new NonTerminal("PARAMETER");
        // Empty parentheses are allowed; then there is no PARAMETER_LIST child.
        PARAMETER.Rule = PARENTHESOPEN + (PARAMETER_LIST | Empty) + PARENTHESCLOSE;

        var TASK = new NonTerminal("TASK");
        var TASKS = new NonTerminal("TASKS");
        var TASK_STANDARD = new NonTerminal("TASK_STANDARD");
        TASK_STANDARD.Rule = PLUGIN_NAME + PARAMETER + DELIMETER;

        var TASK_NESTED_1 = new NonTerminal("TASK_NESTED_1");
        // Written as a name, parentheses, an optional variable and then a block, for example
        // loop(x="a") item { ... }.
        TASK_NESTED_1.Rule = PLUGIN_NAME + PARAMETER + ((VARIABLE | Empty) + TASKS);
        var TASK_NESTED_2 = new NonTerminal("TASK_NESTED_2");
        // A name followed directly by a block, with no parentheses.
        TASK_NESTED_2.Rule = PLUGIN_NAME + TASKS;
        var TASK_LIST = new NonTerminal("TASK_LIST");
        TASK_LIST.Rule = MakePlusRule(TASK_LIST, TASK);
        // TASKS and TASK refer to each other, which allows tasks to nest to any depth.
        TASKS.Rule = CURLYBRACEOPEN + TASK_LIST + CURLYBRACECLOSE;
        TASK.Rule = TASK_STANDARD | TASK_NESTED_1 | TASK_NESTED_2;

        var INSTALL = new NonTerminal("INSTALL");
        INSTALL.Rule = ToTerm("install") + TASKS;
        var UPDATE = new NonTerminal("UPDATE");
        UPDATE.Rule = ToTerm("update") + TASKS;
        var DELETE = new NonTerminal("DELETE");
        DELETE.Rule = ToTerm("delete") + TASKS;

        var OPERATIONS = new NonTerminal("OPERATIONS");
        OPERATIONS.Rule = INSTALL;
        OPERATIONS.Rule = OPERATIONS.Rule + (UPDATE | Empty);
        // install is required; update and delete are optional and must appear in that order, so a
        // delete block before an update block fails to parse.
        OPERATIONS.Rule = OPERATIONS.Rule + (DELETE | Empty);

        // ROOT.
        var PACKAGE = new NonTerminal("PACKAGE");
        Root = PACKAGE;
        PACKAGE.Rule = METADATA;
        // The order of sections is fixed: a containers block placed before a files block does not
        // parse.
        PACKAGE.Rule = PACKAGE.Rule + (FILE_INCLUDES | Empty);
        PACKAGE.Rule = PACKAGE.Rule + (CONTAINER_INCLUDES | Empty);
        PACKAGE.Rule = PACKAGE.Rule + OPERATIONS;
    }
}
