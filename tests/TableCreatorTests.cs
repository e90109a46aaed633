/*
 * Checks the exact CREATE TABLE text that TableCreator produces from the test entities, and the
 * exceptions it throws for key and auto-increment combinations it refuses.
 */
using System;
using Mark.Sqlite.Exceptions;
using Mark.Sqlite.Helper;
using Xunit;

namespace Mark.Sqlite.Tests
{
    public class TableCreatorTests
    {
        [Fact]
        public void CreateSqlTable_WritesNamesTypesAndKeys()
        {
            var creator = new TableCreator();

            Assert.Equal("CREATE TABLE IF NOT EXISTS Pessoas ( Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Nome_Completo VARCHAR(50) NOT NULL, Idade INTEGER NULL )",
                creator.CreateSqlTable<Pessoa>());

            // The string is compared exactly, including the space before the comma that comes
            // ahead of the composite PRIMARY KEY clause.
            Assert.Equal("CREATE TABLE IF NOT EXISTS Tipos ( A INTEGER NULL, B INTEGER NULL, Texto VARCHAR(255) NULL, Codigo VARCHAR(10) NOT NULL,"
                + " Preco NUMERIC NULL, Ativo BOOLEAN NULL, Total INTEGER NULL, Quantidade INTEGER NOT NULL, Dados BLOB NULL , PRIMARY KEY (A, B))",
                creator.CreateSqlTable<Tipos>());
        }

        [Fact]
        public void Mapping_RefusesTwoAutoIncrementsOrACompositeKeyBesideOne()
        {
            var creator = new TableCreator();

            Assert.Throws<DuplicateAutoIncrementException>(() => creator.CreateSqlTable<DuasAutoIncremento>());
            // xUnit's Assert.Throws needs the exact type Exception, so a subclass thrown here
            // would fail the test.
            var e = Assert.Throws<Exception>(() => creator.CreateSqlTable<ChaveCompostaComAutoIncremento>());
            Assert.Contains("apenas uma PK", e.Message);
        }
    }
}
