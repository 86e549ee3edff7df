/*
 * Turns the program's arguments into settings: Parse reads each argument of the form /name or
 * /name:value, stores the input file path and the prompt flag, and returns whether the caller
 * should go on or call ShowHelp instead. Unrecognised arguments are reported on standard error as
 * they are met.
 */
using System;

namespace JSModelGenerator
{
    internal sealed class CommandLineParameters
    {
        /// <summary>
        /// Only arguments starting with this character are treated as switches; any other non-blank
        /// argument counts as invalid.
        /// </summary>
        private const char StartCharacter = '/';
        private const char SeparatorCharacter = ':';
        
       
        public string ConfigFile { get; set; }
        public bool PromptForCredentials { get; set; }

        /// <summary>
        /// Returns true when every non-blank argument is a recognised /i or /p switch, so an empty
        /// or all-blank array also returns true; /h or any bad argument makes it false.
        /// </summary>
        public Boolean Parse(String[] args)
        {
            if (null == args)
            {
                throw new ArgumentNullException("args");
            }

            bool success = true;
            Boolean showhelp = false;

            Int32 separator = -1;
            String param = null;
            String value = null;

            foreach (String arg in args)
            {
                if (String.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                if (StartCharacter == arg[0])
                {
                    // "/i:a.jsconfig" gives param "i" and value "a.jsconfig"; an argument without a
                    // colon, such as "/h", gives param "h" and an empty value.
                    separator = arg.IndexOf(SeparatorCharacter, 1);

                    param = -1 == separator ? arg.Substring(1) : arg.Substring(1, separator - 1);
                    value = -1 == separator ? String.Empty : arg.Substring(separator + 1);

                    // Names match ignoring case, so /I equals /i; a repeated /i keeps the last
                    // value, and /p ignores any value after its colon.
                    switch (param.ToUpperInvariant())
                    {
                        case "I":
                            ConfigFile = value;
                            continue;
                        case "P":
                            this.PromptForCredentials = true;
                            continue;
                        case "H":
                            showhelp = true;
                            success = false;
                            break;
                    }
                }

                // Once /h has been seen, later invalid arguments are no longer printed, though
                // they still make the result false.
                if (!showhelp)
                {
                    Console.Error.WriteLine("Invalid Argument: \"{0}\"", arg);
                }

                success = false;
            }

            return success;
        }

        public void ShowHelp()
        {
            Console.Out.WriteLine(" /i:<input> - The jsconfig file to process as input.  Will default to a file with a .jsmodel extension in the current working directory if omitted.");
            Console.Out.WriteLine(" /p - Prompt for credentials.");
        }
    }
}
