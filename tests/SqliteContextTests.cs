/*
 * Integration tests for SqliteContext. Each test runs on its own database file, named by a new
 * GUID in the temp folder. The constructor opens a context on that file and creates the Pessoas
 * table, and Dispose removes the file. Test parallelization is turned off for the whole assembly.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mark.Sqlite.Tests
{
    public class SqliteContextTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly SqliteContext _context;

        public SqliteContextTests()
        {
            _context = new SqliteContext($"Data Source={_path}");
            _context.CreateTable<Pessoa>();
        }

        public void Dispose()
        {
            // The context is closed before the file is deleted, because an open database file may
            // not be deletable.
            _context.Dispose();
            File.Delete(_path);
        }

        [Fact]
        public void CreateTable_CreatesTheTable()
        {
            _context.CreateTable<Etiqueta>();

            // SQLite returns COUNT as a 64-bit integer, which is why the test compares against 2L.
            var tables = _context.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN (@a, @b)",
                new SQLiteParameter("a", "Pessoas"), new SQLiteParameter("b", "Etiqueta"));

            Assert.Equal(2L, tables);

            // Types with no branch of their own get a column too, and every value reads back.
            _context.CreateTable<Evento>();
            var evento = new Evento { Data = new DateTime(2026, 12, 13, 10, 30, 0), Chave = Guid.NewGuid(), Dia = DayOfWeek.Friday, Nivel = 200, Sexo = 'F' };
            _context.Insert(evento);

            var lido = Assert.Single(_context.Select<Evento>());
            Assert.Equal(new object[] { evento.Data, evento.Chave, evento.Dia, evento.Nivel, evento.Sexo },
                new object[] { lido.Data, lido.Chave, lido.Dia, lido.Nivel, lido.Sexo });
            // Evento has no key, so the delete must match every stored column. One row removed
            // shows that each value was written and read back in the same form.
            Assert.Equal(1, _context.Delete(evento));
        }

        [Fact]
        public void Insert_AddsRowsAndReadsBackTheGeneratedKey()
        {
            var a = new Pessoa { Nome = "Ana" };
            var b = new Pessoa { Nome = "Bruno" };

            // Insert returns the number of rows it affected.
            Assert.Equal(1, _context.Insert(a));
            Assert.Equal(1, _context.Insert(b));

            Assert.Equal(2, _context.Select<Pessoa>().Count());
            // AUTOINCREMENT on a fresh table starts at 1, and Insert writes each new key back into
            // its object.
            Assert.Equal(new[] { 1, 2 }, new[] { a.Id, b.Id });

            _context.CreateTable<Contador>();
            var contador = new Contador { Nome = "c" };
            _context.Insert(contador);
            Assert.Equal((short)1, contador.Id);
        }

        [Fact]
        public void Insert_AfterAFailedInsertStillCommits()
        {
            // A null Nome breaks the NOT NULL column, so SQLite rejects the insert.
            Assert.Throws<SQLiteException>(() => _context.Insert(new Pessoa { Nome = null }));
            _context.Insert(new Pessoa { Nome = "Ana" });

            // A second connection sees the later row only if it was committed, so the failed
            // insert must not leave a transaction open.
            using (var other = new SqliteContext($"Data Source={_path}"))
                Assert.Single(other.Select<Pessoa>());
        }

        [Fact]
        public void InsertOrReplace_ReplacesTheRowWithTheSameKey()
        {
            var a = new Pessoa { Nome = "Ana" };
            _context.Insert(a);

            a.Nome = "Ana Maria";
            // a.Id is already 1 from Insert, so the row with that key is replaced instead of a
            // second row being added. Single checks this.
            _context.InsertOrReplace(a);

            Assert.Equal("Ana Maria", Assert.Single(_context.Select<Pessoa>()).Nome);
        }

        [Fact]
        public void Delete_RemovesByKeyOrByAllColumns()
        {
            var a = new Pessoa { Nome = "Ana" };
            var b = new Pessoa { Nome = "Bruno" };
            _context.Insert(a);
            _context.Insert(b);

            Assert.Equal(1, _context.Delete(b));
            Assert.Equal(a.Id, Assert.Single(_context.Select<Pessoa>()).Id);

            _context.CreateTable<Etiqueta>();
            _context.Insert(new Etiqueta { Texto = "x", Valor = 1 });
            _context.Insert(new Etiqueta { Texto = "x", Valor = 2 });

            // Etiqueta has no key, so Texto and Valor are both matched. The row with Valor 1 has
            // the same Texto but survives.
            Assert.Equal(1, _context.Delete(new Etiqueta { Texto = "x", Valor = 2 }));
            Assert.Equal(1, Assert.Single(_context.Select<Etiqueta>()).Valor);
        }

        [Fact]
        public void Select_ReturnsAllRowsOrTheFirstN()
        {
            foreach (var nome in new[] { "Ana", "Bruno", "Carla" })
                _context.Insert(new Pessoa { Nome = nome });

            // The rows come back in insertion order, and Select(2) returns only the first two.
            Assert.Equal(new[] { "Ana", "Bruno", "Carla" }, _context.Select<Pessoa>().Select(p => p.Nome));
            Assert.Equal(new[] { "Ana", "Bruno" }, _context.Select<Pessoa>(2).Select(p => p.Nome));
        }

        [Fact]
        public void OwnSql_TakesParameters()
        {
            _context.Insert(new Pessoa { Nome = "Ana", Idade = 20 });
            _context.Insert(new Pessoa { Nome = "Bruno", Idade = 40 });

            // Parameter names are given without the @ prefix. The hand-written SQL must use the
            // mapped column name Nome_Completo.
            Assert.Equal(1, _context.ExecuteNonQuery("UPDATE Pessoas SET Idade = @idade WHERE Id = @id",
                new SQLiteParameter("idade", 41), new SQLiteParameter("id", 2)));
            Assert.Equal("Ana", _context.ExecuteScalar("SELECT Nome_Completo FROM Pessoas WHERE Idade < @idade",
                new SQLiteParameter("idade", 30)));

            // ExecuteReader maps Nome_Completo back onto Nome. After the update Bruno's Idade is
            // 41, the only value above 30, while Ana's 20 is below it.
            var pessoas = _context.ExecuteReader<Pessoa>("SELECT Id, Nome_Completo, Idade FROM Pessoas WHERE Idade > @idade",
                new SQLiteParameter("idade", 30));

            var bruno = Assert.Single(pessoas);
            Assert.Equal(new object[] { 2, "Bruno", 41 }, new object[] { bruno.Id, bruno.Nome, bruno.Idade });
        }

        [Fact]
        public void Transaction_CommitKeepsAndRollbackDiscards()
        {
            _context.BeginTransaction();
            _context.Insert(new Pessoa { Nome = "Ana" });
            _context.CommitTransaction();

            _context.BeginTransaction();
            _context.Insert(new Pessoa { Nome = "Bruno" });
            _context.RollbackTransaction();

            Assert.Equal("Ana", Assert.Single(_context.Select<Pessoa>()).Nome);
        }

        [Fact]
        public void CleanUpDatabase_ReclaimsFreePages()
        {
            // A 100000-character value fills many pages, and deleting it leaves them on the
            // freelist, so freelist_count is above zero.
            _context.Insert(new Pessoa { Nome = new string('x', 100000) });
            _context.ExecuteNonQuery("DELETE FROM Pessoas");
            Assert.NotEqual(0L, _context.ExecuteScalar("PRAGMA freelist_count"));

            _context.CleanUpDatabase();

            Assert.Equal(0L, _context.ExecuteScalar("PRAGMA freelist_count"));
        }

        [Fact]
        public void Select_LeavesNullColumnsAtTheirDefault()
        {
            _context.CreateTable<Etiqueta>();
            // Texto is left out and Valor is set to NULL. Reading the row must then leave null and
            // 0 instead of failing.
            _context.ExecuteNonQuery("INSERT INTO Etiqueta (Valor) VALUES (@valor)", new SQLiteParameter("valor", DBNull.Value));

            var etiqueta = Assert.Single(_context.Select<Etiqueta>());

            Assert.Null(etiqueta.Texto);
            Assert.Equal(0, etiqueta.Valor);
        }
    }
}
