/*
 * Checks the static logger's level filter and line layout. init is called twice on the same file,
 * and the later read still finds the warning written before the second call, so init must append
 * rather than truncate. Messages less severe than the level given to init are dropped.
 */
using System;
using System.IO;
using valsafen.util;
using Xunit;

namespace valsafen.Tests
{
    public class VALSAFENLoggerTests
    {
        [Fact]
        public void LevelRulesAndAppendedLine()
        {
            string file = Path.Combine(TestData.NewDir(), "log.txt");

            VALSAFENLogger.init(file, VALSAFENLogger.WARN, "job");
            VALSAFENLogger.info("dropped");
            VALSAFENLogger.warn("kept warn");
            VALSAFENLogger.log(VALSAFENLogger.DEBUG9, "dropped debug");

            VALSAFENLogger.init(file, VALSAFENLogger.DEBUG2, null);
            VALSAFENLogger.log(VALSAFENLogger.DEBUG2, "kept debug");
            VALSAFENLogger.log(VALSAFENLogger.DEBUG3, "dropped debug3");
            VALSAFENLogger.info("kept info");

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.Matches(@"^\[.+\] \[job\] \[WARN\] \[VALSAFENLoggerTests\.LevelRulesAndAppendedLine\(\), Line \d+\] kept warn$", lines[0]);
            // The line number is read back from the line itself, so the check does not depend on
            // where the call sits in this file.
            Assert.EndsWith("[debug2] [VALSAFENLoggerTests.LevelRulesAndAppendedLine(), Line " + lines[1].Split("Line ")[1].Split(']')[0] + "] kept debug", lines[1]);
            Assert.Contains("[info]", lines[2]);

            VALSAFENLogger.setPath("");
            // An empty path makes the next write throw.
            Assert.Throws<Exception>(() => VALSAFENLogger.error("no path"));
        }
    }
}
