/*
 * Runs the tool from the console: it parses the arguments, optionally reads a user name and
 * password into WCF client credentials, locates and deserialises the .jsconfig file, then hands
 * the JsConfig and credentials to ModelGenerator.GenerateModel. Exceptions along the way are
 * caught and printed rather than left unhandled.
 */
using System;
using System.IO;
using System.ServiceModel.Description;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;

namespace JSModelGenerator
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                var parameters = new CommandLineParameters();

                // A false result covers both /h and bad arguments; either way the usage text is
                // printed and nothing else runs.
                if (!parameters.Parse(args))
                {
                    parameters.ShowHelp();
                    return;
                }

                // Stays without a user name unless /p is given.
                var credentials = new ClientCredentials();

                if (parameters.PromptForCredentials)
                {
                    Console.Write("User Name: ");

                    var name = Console.ReadLine();

                    Console.Write("Password: ");

                    var password = Console.ReadLine();
                    credentials.UserName.UserName = name;
                    credentials.UserName.Password = password;
                }

                // A blank /i: value also lands here; the current directory must hold exactly one
                // .jsconfig file, so zero or two files stop the run through the catch below.
                if (String.IsNullOrWhiteSpace(parameters.ConfigFile))
                {
                    string[] files = Directory.GetFiles(".", "*.jsconfig");

                    switch (files.Length)
                    {
                        case 0:
                            throw new InvalidOperationException("No .jsconfig file found.");
                        case 1:
                            parameters.ConfigFile = files[0];
                            break;
                        default:
                            throw new InvalidOperationException("More than one .jsconfig file found.");
                    }
                }

                JsConfig config = null;

                using (var stream = File.OpenRead(parameters.ConfigFile))
                {
                    var serializer = new XmlSerializer(typeof(JsConfig));
                    // Malformed XML makes Deserialize throw, which reaches the outer catch rather
                    // than the null check below.
                    config = (JsConfig)serializer.Deserialize(stream);
                }

                if (config == null)
                {
                    Console.WriteLine("Error trying to parse the .jsconfig file.");
                    return;
                }

                var generator = new ModelGenerator(config, credentials);

                generator.GenerateModel();

            }
            catch (Exception ex)
            {
                Console.WriteLine("An error has occurred.  Error:  " + ex.ToString());
            }
        }
    }
}
