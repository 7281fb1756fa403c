using System;

namespace CSharp_Example
{
    class Program
    {
        /// <summary>
        /// Runs one example; its returned status becomes the process exit code.
        /// </summary>
        static void Main(string[] args)
        {
            int status = 0;

            status = new ffm_cw().Example();

            Environment.ExitCode = status;
        }
    }
}
