using System;
using System.IO;
using System.IdentityModel.Tokens.Jwt;

namespace JWTParser
{
  class Program
  {
    static void Main(string[] args)
    {
      /// Input must be provided easily from command line without scripts / files
      /// Since, we're dealing with JWT's, the best way will be standard input redirection
      /// https://docs.microsoft.com/en-us/dotnet/api/system.io.textreader?redirectedfrom=MSDN&view=netcore-3.1
      string saInput = null;
      try
      {
        // Without redirection, saInput stays null and nothing is printed, so the program never
        // waits on keyboard input.
        if (Console.IsInputRedirected == true)
        {
          using (Stream sInput = Console.OpenStandardInput())
          {
            using (StreamReader strInput = new StreamReader(sInput))
            {
              saInput = strInput.ReadToEnd();
            }
          }
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("Error: " + e.ToString());
      }

      if (string.IsNullOrWhiteSpace(saInput) == false)
      {
        /// Standard Output printing will make it possible to either redirect the outputs to file
        /// or chain multiple commands together.
        /// https://github.com/dotnet/docs/blob/master/docs/csharp/programming-guide/main-and-command-args/passing-redirected-streams.md
        if (false == saInput.StartsWith("Error:")) {
          // Input beginning with "Error:" is never parsed, so error text piped in from an earlier
          // run of this tool prints nothing instead of a second error.
          Console.WriteLine(ParseJWT(saInput));
        }
      }
    }

    private static string ParseJWT(string sJWT)
    {
      string    saOutputJWT = null;

      try {
        /// https://docs.microsoft.com/en-us/dotnet/api/system.identitymodel.tokens.jwt.jwtsecuritytokenhandler?redirectedfrom=MSDN&view=azure-dotnet#extension-methods/// 
        JwtSecurityTokenHandler          jstJwtSecTokenObj                  = new JwtSecurityTokenHandler();
        // ReadJwtToken only decodes the token and does not check its signature. Malformed input
        // throws and is reported below.
        System.IdentityModel.Tokens.Jwt.JwtSecurityToken jstStandardJWT     = jstJwtSecTokenObj.ReadJwtToken(sJWT);

        if (null != jstStandardJWT)
        {
          saOutputJWT =jstStandardJWT.ToString();
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("Error: " + e.ToString());
      }

      // Null on failure, so the caller prints an empty line after the error.
      return saOutputJWT;
    }
  }
}
