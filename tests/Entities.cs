/*
 * Entity classes for the tests. Each class sets up one mapping case: a renamed column with a
 * length, a column with no attribute, a table with no key, a short key, a composite key, two key
 * combinations that mapping refuses, and property types that have no branch of their own.
 */
using System;
using Mark.Sqlite.Attributes;

namespace Mark.Sqlite.Tests
{
    [Table("Pessoas")]
    public class Pessoa
    {
        [Column(IsAutoIncrement = true, IsPrimaryKey = true)]
        public int Id { get; set; }

        /// <summary>
        /// The column is stored as Nome_Completo, so hand-written SQL must use that name. Inserting
        /// null breaks the NOT NULL rule and throws.
        /// </summary>
        [Column(ColumnName = "Nome_Completo", Lenght = 50, AllowNull = false)]
        public string Nome { get; set; }

        /// <summary>
        /// With no attribute this maps to INTEGER NULL, and its value may be left out.
        /// </summary>
        public int? Idade { get; set; }
    }

    /// <summary>
    /// No key and no [Table]: deleted by all its columns, table named after the class.
    /// </summary>
    public class Etiqueta
    {
        public string Texto { get; set; }
        public int Valor { get; set; }
    }

    public class Contador
    {
        /// <summary>
        /// The generated key comes back as a short, so the tests expect (short)1.
        /// </summary>
        [Column(IsAutoIncrement = true, IsPrimaryKey = true)]
        public short Id { get; set; }

        public string Nome { get; set; }
    }

    public class Tipos
    {
        /// <summary>
        /// Two primary key columns are each written as INTEGER NULL, and a separate PRIMARY KEY (A,
        /// B) clause is added after them.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public int A { get; set; }

        [Column(IsPrimaryKey = true)]
        public int B { get; set; }

        public string Texto { get; set; }

        /// <summary>
        /// Texto has no length and becomes VARCHAR(255), while this column becomes VARCHAR(10) NOT
        /// NULL.
        /// </summary>
        [Column(Lenght = 10, AllowNull = false)]
        public string Codigo { get; set; }

        public decimal Preco { get; set; }
        public bool Ativo { get; set; }
        public long Total { get; set; }

        /// <summary>
        /// AllowNull = false makes a nullable int NOT NULL.
        /// </summary>
        [Column(AllowNull = false)]
        public int? Quantidade { get; set; }

        public byte[] Dados { get; set; }
    }

    /// <summary>
    /// Two auto-increment columns must throw DuplicateAutoIncrementException.
    /// </summary>
    public class DuasAutoIncremento
    {
        [Column(IsAutoIncrement = true)]
        public int A { get; set; }

        [Column(IsAutoIncrement = true)]
        public int B { get; set; }
    }

    /// <summary>
    /// An auto-increment column inside a composite key must throw a plain Exception.
    /// </summary>
    public class ChaveCompostaComAutoIncremento
    {
        [Column(IsAutoIncrement = true, IsPrimaryKey = true)]
        public int A { get; set; }

        [Column(IsPrimaryKey = true)]
        public int B { get; set; }
    }

    public class Evento
    {
        public DateTime Data { get; set; }
        public Guid Chave { get; set; }
        public DayOfWeek Dia { get; set; }
        /// <summary>
        /// A value of 200 fits in a byte, and the round trip must give it back unchanged.
        /// </summary>
        public byte Nivel { get; set; }
        public char Sexo { get; set; }
    }
}
