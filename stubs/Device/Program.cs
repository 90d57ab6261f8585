// Stand-in for the phone: starts the app and takes one command a line from a terminal or a pipe,
// printing the screen after each.
using System;
using System.Reflection;

namespace Device
{
    public static class Program
    {
        public static void Main()
        {
            var phone = new Phone(Assembly.Load("Quanevel.Mobile.Android"));
            Console.Write(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    if (Console.IsInputRedirected)
                    {
                        Console.WriteLine("> " + line);
                    }
                    Console.Write(phone.Do(line));
                }
            }
        }
    }
}
