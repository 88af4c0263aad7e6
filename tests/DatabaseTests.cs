/*
 * Runs the application's own SQL against a freshly rebuilt database schema: login lookup and
 * logging, loading and saving each table through a data adapter, two report queries and a delete
 * inside a transaction. The constructor finds the repository root, reads the connection string
 * from the app config and recreates the schema. xUnit builds a new instance for each test, so
 * every test starts from what the schema script creates. Load, Save and Delete all work on an open
 * connection that the test passes in and disposes.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ych.Tests
{
    // Окна WPF здесь не запускаются, поэтому тесты шлют в свежую схему db/schema.sql
    // те же запросы и тем же способом, что и LoginWindow и MainWindow.
    public class DatabaseTests
    {
        /// <summary>
        /// Taken from the config's single add element; Single throws if there is none or more than
        /// one.
        /// </summary>
        private readonly string _connectionString;

        public DatabaseTests()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder until a directory holding db/schema.sql is
            // found; that directory is then used as the root for both the schema script and
            // src/App.config.
            while (!File.Exists(Path.Combine(root, "db", "schema.sql")))
                root = Path.GetDirectoryName(root);

            // Та же строка подключения, что у программы (src/App.config)
            _connectionString = XDocument.Load(Path.Combine(root, "src", "App.config"))
                .Descendants("add").Single().Attribute("connectionString").Value;

            // Drops the whole schema with CASCADE and runs the script in the same command, so rows
            // left by an earlier test are gone before this one starts.
            using (var conn = Open())
            using (var cmd = new NpgsqlCommand("DROP SCHEMA IF EXISTS selrelia_dp CASCADE;" + File.ReadAllText(Path.Combine(root, "db", "schema.sql")), conn))
                cmd.ExecuteNonQuery();
        }

        private NpgsqlConnection Open()
        {
            // The connection is returned already open; the caller owns it and disposes it with
            // using.
            var conn = new NpgsqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        private void Execute(NpgsqlConnection conn, string sql)
        {
            using (var cmd = new NpgsqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        // MainWindow.LoadTable
        private DataTable Load(NpgsqlConnection conn, string sql)
        {
            // Fill runs on the caller's open connection and leaves it open; the table's columns
            // come from the query result, so SELECT * yields every column.
            using (var adapter = new NpgsqlDataAdapter(sql, conn))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        // MainWindow.SaveRow
        private void Save(NpgsqlConnection conn, string table, DataTable dataTable)
        {
            // WHERE 1=0 returns no rows but gives the command builder the column and key metadata
            // it needs to generate INSERT, UPDATE and DELETE; Update then sends one command for
            // each added, modified or deleted row. The table name is interpolated into the SQL, so
            // only fixed names are passed in.
            using (var adapter = new NpgsqlDataAdapter($"SELECT * FROM selrelia_dp.{table} WHERE 1=0", conn))
            using (var builder = new NpgsqlCommandBuilder(adapter))
            {
                adapter.Update(dataTable);
                dataTable.AcceptChanges();
            }
        }

        [Fact]
        public void LoginFindsRoleAndLogsAttempt()
        {
            using (var conn = Open())
            {
                // crypt, given the stored hash as its salt, hashes the typed password the same
                // way, so the row matches only when the password is right.
                string sql = "SELECT role FROM selrelia_dp.users WHERE login = @l AND password = crypt(@p, password)";
                // The right password must return the role; a wrong one matches no row, and
                // ExecuteScalar then returns null.
                foreach (var (pass, role) in new[] { ("teacher123", "teacher"), ("wrong", null) })
                {
                    using (var cmd = new NpgsqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("l", "teacher");
                        cmd.Parameters.AddWithValue("p", pass);
                        Assert.Equal(role, cmd.ExecuteScalar());
                    }
                }

                // В базе лежит хеш, а не сам пароль
                Assert.NotEqual("teacher123", Load(conn, "SELECT password FROM users WHERE login = 'teacher'").Rows[0][0]);

                // Logs one row per attempt with the server's NOW() as its time; the result of 1
                // confirms a single inserted row.
                using (var cmd = new NpgsqlCommand("INSERT INTO selrelia_dp.login_logs (user_role, status, login_time) VALUES (@r, @s, NOW())", conn))
                {
                    cmd.Parameters.AddWithValue("r", "unknown");
                    cmd.Parameters.AddWithValue("s", "Ошибка входа");
                    Assert.Equal(1, cmd.ExecuteNonQuery());
                }
            }
        }

        [Fact]
        public void EachTableLoadsInsertsAndUpdates()
        {
            // Таблица, новая строка (сгенерированный ключ не заполнен), правка одного столбца
            var cases = new (string Table, Dictionary<string, object> Row, string Column, object Edited)[]
            {
                ("groups", new Dictionary<string, object> { ["id"] = "ИС-21" }, "id", "ИС-22"),
                ("students", new Dictionary<string, object> { ["record_book_id"] = 1001, ["last_name"] = "Иванов", ["first_name"] = "Иван", ["group_id"] = "ИС-22" }, "last_name", "Петров"),
                ("subjects", new Dictionary<string, object> { ["title"] = "Математика" }, "title", "Физика"),
                ("teachers", new Dictionary<string, object> { ["last_name"] = "Сидоров", ["first_name"] = "Пётр" }, "first_name", "Павел"),
                ("grades", new Dictionary<string, object> { ["record_book_id"] = 1001, ["subject_id"] = 1, ["grade"] = 5 }, "grade", 4),
            };

            using (var conn = Open())
            {
                // Order matters: groups is renamed to ИС-22 before students references it, and
                // grades needs student 1001 and subject 1, which is the first id generated in the
                // fresh schema.
                foreach (var (table, values, column, edited) in cases)
                {
                    // Loading the still empty table first gives the new row the table's columns.
                    DataTable dataTable = Load(conn, $"SELECT * FROM {table} ORDER BY 1");
                    DataRow row = dataTable.NewRow();
                    foreach (var value in values)
                        row[value.Key] = value.Value;
                    dataTable.Rows.Add(row);
                    Save(conn, table, dataTable);

                    dataTable = Load(conn, $"SELECT * FROM {table} ORDER BY 1");
                    // The fresh schema leaves each of these tables empty, so the saved row must be
                    // the only one; every column must be filled, which checks that the database
                    // produced the key that was left unset.
                    Assert.Single(dataTable.Rows);
                    Assert.All(dataTable.Columns.Cast<DataColumn>(), c => Assert.NotEqual(DBNull.Value, dataTable.Rows[0][c]));

                    // The reloaded row is Unchanged and holds the database's values, so this edit
                    // makes it Modified and Save issues an UPDATE matched on the original values;
                    // this is also how the groups primary key itself gets renamed.
                    dataTable.Rows[0][column] = edited;
                    Save(conn, table, dataTable);
                    Assert.Equal(edited, Load(conn, $"SELECT * FROM {table} ORDER BY 1").Rows[0][column]);
                }
            }
        }

        [Fact]
        public void ReportsListFailingGradesAndAverages()
        {
            using (var conn = Open())
            {
                // Student 1 gets grades 2 and 5, student 2 gets 4, 2 and 3; subject ids 1 and 2
                // are generated in insert order.
                Execute(conn, @"
                    INSERT INTO groups VALUES ('ИС-21');
                    INSERT INTO students VALUES (1, 'Иванов', 'Иван', 'ИС-21'), (2, 'Петров', 'Пётр', 'ИС-21');
                    INSERT INTO subjects (title) VALUES ('Математика'), ('Физика');
                    INSERT INTO grades (record_book_id, subject_id, grade) VALUES (1, 1, 2), (1, 2, 5), (2, 1, 4), (2, 2, 2), (2, 2, 3);");

                // MainWindow.ShowFailing
                DataTable failing = Load(conn, @"
                    SELECT s.last_name   AS фамилия,
                           s.first_name  AS имя,
                           gr.id         AS группа,
                           sub.title     AS предмет,
                           g.grade       AS оценка
                    FROM grades g
                    JOIN students s   ON g.record_book_id = s.record_book_id
                    JOIN groups   gr  ON s.group_id        = gr.id
                    JOIN subjects sub ON g.subject_id      = sub.id
                    WHERE g.grade = 2
                    ORDER BY sub.title, s.last_name");
                // Only rows with grade 2 are listed: student 1 in Математика and student 2 in
                // Физика, ordered by subject title.
                Assert.Equal(new[] { "Иванов ИС-21 Математика 2", "Петров ИС-21 Физика 2" },
                    failing.Rows.Cast<DataRow>().Select(r => $"{r["фамилия"]} {r["группа"]} {r["предмет"]} {r["оценка"]}"));

                // MainWindow.ShowAvg
                DataTable avg = Load(conn, @"
                    SELECT s.last_name                     AS фамилия,
                           s.first_name                    AS имя,
                           ROUND(AVG(g.grade::NUMERIC), 2) AS средний_балл
                    FROM grades g
                    JOIN students s ON g.record_book_id = s.record_book_id
                    GROUP BY s.record_book_id, s.last_name, s.first_name
                    ORDER BY средний_балл DESC");
                // The averages are (2+5)/2 = 3.50 and (4+2+3)/3 = 3.00, sorted in descending
                // order; the numeric column is read back as decimal.
                Assert.Equal(new[] { ("Иванов", 3.50m), ("Петров", 3.00m) },
                    avg.Rows.Cast<DataRow>().Select(r => ((string)r["фамилия"], (decimal)r["средний_балл"])));
            }
        }

        // MainWindow.DeleteRow: оценки студента или предмета, затем сама строка через CommandBuilder, в одной транзакции
        private void Delete(NpgsqlConnection conn, string table, DataTable dataTable, DataRow row)
        {
            // Only students and subjects get their grades removed first; for any other table rowId
            // stays null.
            object rowId = table == "students" ? row["record_book_id"] : table == "subjects" ? row["id"] : null;
            try
            {
                // Без Commit транзакция откатывается при Dispose
                using (var trans = conn.BeginTransaction())
                {
                    if (rowId != null)
                    {
                        // Grades are deleted before the parent row so that their foreign keys do
                        // not block its DELETE.
                        using (var cmdG = new NpgsqlCommand($"DELETE FROM selrelia_dp.grades WHERE {(table == "students" ? "record_book_id" : "subject_id")} = @id", conn, trans))
                        {
                            cmdG.Parameters.AddWithValue("id", rowId);
                            cmdG.ExecuteNonQuery();
                        }
                    }
                    // This marks the row Deleted, and Update turns it into a DELETE command.
                    row.Delete();
                    using (var adapter = new NpgsqlDataAdapter($"SELECT * FROM selrelia_dp.{table} WHERE 1=0", conn))
                    {
                        // Ties the adapter's select command to the transaction, so the commands
                        // the builder generates from it run inside the same transaction.
                        adapter.SelectCommand.Transaction = trans;
                        // Rows keep their state after Update. If a later row fails and the
                        // transaction rolls back, rows sent earlier still show as unsaved, and
                        // AcceptChanges runs only once Commit has succeeded.
                        adapter.AcceptChangesDuringUpdate = false;
                        using (var builder = new NpgsqlCommandBuilder(adapter))
                            adapter.Update(dataTable);
                    }
                    trans.Commit();
                    dataTable.AcceptChanges();
                }
            }
            catch (PostgresException)
            {
                // Only the deleted row is restored to Unchanged; other pending edits in the table
                // keep their state, and the grade deletions are undone with the transaction.
                row.RejectChanges();
            }
        }

        [Fact]
        public void DeleteRemovesRowWithItsGradesOrKeepsUnsavedEdits()
        {
            using (var conn = Open())
            {
                Execute(conn, @"
                    INSERT INTO groups VALUES ('ИС-20'), ('ИС-21');
                    INSERT INTO students VALUES (1, 'Иванов', 'Иван', 'ИС-21'), (2, 'Петров', 'Пётр', 'ИС-21');
                    INSERT INTO subjects (title) VALUES ('Математика'), ('Физика');
                    INSERT INTO grades (record_book_id, subject_id, grade) VALUES (1, 1, 5), (1, 2, 4), (2, 2, 3);");

                // Студент 1 со своими оценками, затем предмет 2 с оценкой студента 2
                DataTable students = Load(conn, "SELECT * FROM students ORDER BY 1");
                // Record book 1 loses grades (1,1) and (1,2). Row 1 of subjects is Физика with id
                // 2, and it takes grade (2,2) with it. That leaves 1 student, 1 subject and 0
                // grades.
                Delete(conn, "students", students, students.Rows[0]);
                DataTable subjects = Load(conn, "SELECT * FROM subjects ORDER BY 1");
                Delete(conn, "subjects", subjects, subjects.Rows[1]);
                Assert.Equal("1 1 0", $"{Load(conn, "SELECT * FROM students").Rows.Count} {Load(conn, "SELECT * FROM subjects").Rows.Count} {Load(conn, "SELECT * FROM grades").Rows.Count}");

                // Группу со студентами база не даёт удалить; несохранённая правка другой группы остаётся несохранённой
                DataTable groups = Load(conn, "SELECT * FROM groups ORDER BY 1");
                groups.Rows[0]["id"] = "ИС-19";
                // The rows are ИС-20 and ИС-21. Update first renames ИС-20 inside the transaction,
                // then the delete of ИС-21 fails because student 2 still belongs to it. The
                // rollback undoes the rename, and the unsaved edit stays Modified.
                Delete(conn, "groups", groups, groups.Rows[1]);
                Assert.Equal(DataRowState.Modified, groups.Rows[0].RowState);
                Assert.Equal(2, Load(conn, "SELECT * FROM groups").Rows.Count);
            }
        }
    }
}
