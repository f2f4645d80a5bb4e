/*
 * Each test runs the built parser as its own process through dotnet, passes a token on standard
 * input and checks the printed text. B64Url turns JSON into an unpadded base64url segment, so
 * tokens can be built from readable header and payload text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class JWTParserTests
{
    static string Run(string sInput)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "JWTParser.dll"));
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            p.StandardInput.Write(sInput);
            p.StandardInput.Close();
            // Closing input first lets the parser see the end of its input, and reading all output
            // before WaitForExit keeps a full pipe from stalling the child.
            string sOut = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return sOut;
        }
    }

    static string B64Url(string s)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    [Fact]
    public void TokenPrintsHeaderAndPayload()
    {
        string sToken = B64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64Url("{\"sub\":\"42\",\"name\":\"Ann\"}") + ".c2ln";

        Assert.Equal("{\"alg\":\"HS256\",\"typ\":\"JWT\"}.{\"sub\":\"42\",\"name\":\"Ann\"}", Run(sToken).Trim());
    }

    [Fact]
    public void MalformedInputPrintsError()
    {
        Assert.StartsWith("Error: ", Run("not-a-token"));
    }
}
