/*
 * Unit tests for util's file read and write, logger dispatch, version comparison and shell
 * quoting. Each test calls the static helpers directly and checks the results. The only shared
 * state is logger.Instance, which the logger test takes over by constructing a test_log.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using util;

public class file_tests
{
    [Fact]
    public void write_then_read_gives_text_back_and_missing_file_gives_null()
    {
        // A Guid in the name keeps concurrent runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "util_file_" + Guid.NewGuid());
        file.write(path, "héllo\nworld", null);
        Assert.Equal("héllo\nworld", file.read(path, null));
        Assert.Equal("h\u00e9llo\nworld", file.read(path, Encoding.UTF8));
        File.Delete(path);
        // A file that is not there reads as null rather than throwing.
        Assert.Null(file.read(path, null));
    }
}; /* file_tests */

public class logger_tests
{
    [Fact]
    public void severities_and_perr_overloads_reach_the_subclass()
    {
        var log = new test_log();
        // Construction alone makes the subclass the shared instance.
        Assert.Same(log, logger.Instance);
        log.err("e");
        log.warn("w");
        log.notice("n");
        log.info("i");
        log.debug("d");
        // The shorter perr overloads all forward to the six-argument override, leaving absent
        // strings empty and absent flags false; for example, perr("e", true) sets only sync,
        // giving "perr e||||True|False".
        log.perr("a", "info", "bt");
        log.perr("b", "info", true, true);
        log.perr("c", "info");
        log.perr("d", true, true);
        log.perr("e", true);
        log.perr("f");
        Assert.Equal(new[] {
            "ERROR e", "WARNING w", "NOTICE n", "INFO i", "DEBUG d",
            "perr a|info|bt||False|False",
            "perr b|info|||True|True",
            "perr c|info|||False|False",
            "perr d||||True|True",
            "perr e||||True|False",
            "perr f||||False|False",
        }, log.lines);
    }
}; /* logger_tests */

public class version_tests
{
    [Fact]
    public void compares_numerically_part_by_part()
    {
        // Parts compare as numbers, so 10 beats 9 even though "1.10" sorts before "1.9" as text.
        Assert.True(util.util.version_cmp("1.10", "1.9") > 0);
        Assert.True(util.util.version_cmp("1.9", "1.10") < 0);
        // With an equal prefix, the version with more parts is greater.
        Assert.True(util.util.version_cmp("1.2.0", "1.2") > 0);
        Assert.Equal(0, util.util.version_cmp("2.3.4", "2.3.4"));
        // Null sorts before any version, and two nulls are equal.
        Assert.True(util.util.version_cmp(null, "1") < 0);
        Assert.True(util.util.version_cmp("1", null) > 0);
        Assert.Equal(0, util.util.version_cmp(null, null));
        Assert.Throws<FormatException>(() => util.util.version_cmp("1.a", "1.2"));
    }
}; /* version_tests */

public class shell_tests
{
    [Fact]
    public void shell_to_argv_reads_quotes_escapes_and_spaces()
    {
        // Traced: f\ g joins into "f g"; inside double quotes, \" and \$ drop the backslash;
        // single quotes keep p\q literal; mixed"'in'" glues the adjacent pieces into one word.
        Assert.Equal(new[] { "a", "b c", "d e", "f g", "x\"y", "$z", "p\\q", "mixed'in'" },
            util.util.shell_to_argv("  a \"b c\"  'd e' f\\ g \"x\\\"y\" \"\\$z\" 'p\\q' mixed\"'in'\"  ", false));
        // With true, quotes and backslashes stay in the words and only unquoted spaces split.
        Assert.Equal(new[] { "\"b c\"", "'d e'", "f\\ g" },
            util.util.shell_to_argv("\"b c\" 'd e' f\\ g", true));
        Assert.Empty(util.util.shell_to_argv("   ", false));
    }

    [Fact]
    public void unterminated_quote_or_escape_throws()
    {
        // An open quote or a trailing backslash ends in IndexOutOfRangeException, not in a shorter
        // argv.
        Assert.Throws<IndexOutOfRangeException>(() => util.util.shell_to_argv("a \"b c", false));
        Assert.Throws<IndexOutOfRangeException>(() => util.util.shell_to_argv("a 'b", false));
        Assert.Throws<IndexOutOfRangeException>(() => util.util.shell_to_argv("a\\", false));
    }

    [Fact]
    public void argv_to_shell_round_trips()
    {
        // Covers a space, both quote kinds, $, a backslash, an empty word and a backtick, plus one
        // word that needs no quoting.
        string[] argv = { "plain", "with space", "quo\"te", "it's", "$HOME", "back\\slash", "", "tick`", "a-b_c./d:e" };
        string shell = util.util.argv_to_shell(argv);
        Assert.StartsWith("plain \"with space\" ", shell);
        Assert.EndsWith(" a-b_c./d:e", shell);
        Assert.Equal(argv, util.util.shell_to_argv(shell, false));
        // true forces quotes even on a plain word; null becomes an empty quoted word.
        Assert.Equal("\"x\"", util.util.escape_shell("x", true));
        Assert.Equal("\"\"", util.util.escape_shell(null, false));
    }
}; /* shell_tests */
