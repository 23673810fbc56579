/*
 * Entry point that builds one bank from the command-line arguments, printing any exception's
 * message and exiting with code -1.
 */
using System;
using audAssetBuilderCommon;

namespace BankBuilder
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                BankBuilder bankBuilder = new BankBuilder(args);
                bankBuilder.Execute();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                Environment.Exit(-1);
            }
        }
    }
}
