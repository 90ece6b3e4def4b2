/*
 * Calls the command-line program's Main in-process and captures console output and errors as
 * strings, then checks the exit code and the text. Two runs are tested: the shipped scenario
 * played to a result, and a scenario path that does not exist.
 */
using System;
using System.IO;
using Xunit;

// The command-line game as its user runs it: Main on the shipped scenario and on a file that is not there.
public class CommandLineGameTests
{
	static int Run(string[] args, out string output, out string errors)
	{
		TextWriter oldOut = Console.Out, oldErr = Console.Error;
		var o = new StringWriter();
		var e = new StringWriter();
		Console.SetOut(o);
		Console.SetError(e);
		try { return wbtscli.Program.Main(args); }
		finally
		{
			Console.SetOut(oldOut);
			Console.SetError(oldErr);
			output = o.ToString();
			errors = e.ToString();
		}
	}

	[Fact]
	public void ShippedScenarioIsPlayedToAResult()
	{
		Assert.Equal(0, Run(new string[0], out string output, out _));
		Assert.Contains("Turn 1", output);
		Assert.Contains(" moves ", output);
		var m = System.Text.RegularExpressions.Regex.Match(output, @"Result: (\w+), winner (\w+), turn ([1-6])\r?\n");
		Assert.True(m.Success, output);
		Assert.NotEqual("StillInProgress", m.Groups[1].Value);
		// The winner is Neutral exactly when the result is a Draw, and a named side otherwise.
		Assert.Equal(m.Groups[1].Value == "Draw", m.Groups[2].Value == "Neutral");
	}

	[Fact]
	public void MissingScenarioEndsWithLoaderMessageAndNonZeroCode()
	{
		string missing = Path.Combine(Path.GetTempPath(), "no-such-dir-wbts", "x.scn");
		Assert.NotEqual(0, Run(new[] { missing }, out string output, out string errors));
		Assert.Contains("Could not find", errors);
		Assert.DoesNotContain("Result:", output);
	}
}
