// Stand-in for the AnyDesk remote desktop program, which is an outside program. "--get-id" prints
// an id as AnyDesk does; any other start shows a window saying that it was opened.
using System;
using System.Windows.Forms;

static class AnyDesk
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--get-id")
        {
            Console.WriteLine("123456789");
            return;
        }
        MessageBox.Show("AnyDesk (substituto) aberto.\nID: 123456789", "AnyDesk");
    }
}
