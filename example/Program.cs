namespace Example
{
    using System;
    using System.Linq;

    public static class Program
    {
        /// <summary>
        /// example DATA USERNAME SESSIONKEY STATION [TILE ...]; then one command a line.
        /// </summary>
        public static void Main(string[] args)
        {
            using (Phone.Start(args[0], args[1], args[2], args[3], args.Skip(4)))
            {
                Console.WriteLine("commands: " + Phone.Commands);
                string command;
                while ((command = Console.ReadLine()) != null)
                {
                    Console.Write(Phone.Execute(command));
                }
            }
        }
    }
}
