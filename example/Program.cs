using System;
using Habbo;

// Logs in and prints the account's id and motto: Example.exe [name password]
class Program
{
    static void Main(string[] args)
    {
        Bunny bunny = new Bunny();
        string[] errors = bunny.Login(args.Length > 1 ? args[0] : "alice", args.Length > 1 ? args[1] : "secret");
        if (errors != null)
        {
            Console.WriteLine(string.Join(Environment.NewLine, errors));
            return;
        }
        Console.WriteLine("Account id: " + bunny.AccountId);
        Console.WriteLine("Motto: " + bunny.Motto);
    }
}
