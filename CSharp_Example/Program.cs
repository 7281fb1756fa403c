/*
 * Runs one example class, chosen by name from the command line, by reflection. It creates an
 * instance, calls that instance's public Example method, and uses the int result as the process
 * exit code.
 */
using System;

namespace CSharp_Example
{
    class Program
    {
        static void Main(string[] args)
        {
            int status = 0;

            // The first argument names the example class to run; ffm_cw when none is given.
            string name = args.Length > 0 ? args[0] : nameof(ffm_cw);
            // The lookup is by exact type name inside this namespace. An unknown name gives null,
            // and the null-conditional call then leaves run null.
            Type example = typeof(Program).Assembly.GetType(typeof(Program).Namespace + "." + name);
            System.Reflection.MethodInfo run = example?.GetMethod("Example");
            if (run == null)
            {
                Console.Error.WriteLine("No example named " + name);
                Environment.ExitCode = 2;
                return;
            }
            // DoNotWrapExceptions lets an exception from Example surface as itself rather than
            // wrapped in TargetInvocationException.
            status = (int)run.Invoke(Activator.CreateInstance(example), System.Reflection.BindingFlags.DoNotWrapExceptions, null, null, null);

            Environment.ExitCode = status;
        }
    }
}
