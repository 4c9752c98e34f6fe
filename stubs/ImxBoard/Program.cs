// 替身：代替i.MX6ULL开发板（不是真实设备）。打印串口名，回应命令直到标准输入关闭；
// 输入 "touch X Y W H" 给开发板一个触摸点。
using BoardStub;

using var board = new ImxBoard { Log = Console.Out };
Console.WriteLine($"串口: {board.PortName}");
string? line;
while ((line = Console.ReadLine()) != null)
{
    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 5 && p[0] == "touch")
    {
        board.Touch(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]));
    }
}
