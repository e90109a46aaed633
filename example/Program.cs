/*
 * Runs a short demonstration against a SQLite file. It creates the Produtos table and inserts two
 * products, printing the rows after that. It then deletes one product by the key that Insert wrote
 * back into it, and prints the rows again.
 */
using System;
using System.IO;
using Mark.Sqlite;
using Mark.Sqlite.Attributes;

// With no argument a new temporary file is used, so on that fresh database the first listing reads
// 1: Café and 2: Chá, and the second reads only 2: Chá.
var path = args.Length > 0 ? args[0] : Path.GetTempFileName();

using (var context = new SqliteContext($"Data Source={path}"))
{
    context.CreateTable<Produto>();

    var cafe = new Produto { Nome = "Café" };
    context.Insert(cafe);
    context.Insert(new Produto { Nome = "Chá" });
    Print(context);

    // Delete finds the row through cafe.Id, which is 0 until Insert fills in the generated key.
    context.Delete(cafe);
    Print(context);
}

static void Print(SqliteContext context)
{
    foreach (var produto in context.Select<Produto>())
        Console.WriteLine($"{produto.Id}: {produto.Nome}");
    Console.WriteLine("--");
}

[Table("Produtos")]
public class Produto
{
    [Column(IsAutoIncrement = true, IsPrimaryKey = true)]
    public int Id { get; set; }

    [Column(Lenght = 50, AllowNull = false)]
    public string Nome { get; set; }
}
