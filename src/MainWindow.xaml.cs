/*
 * Shows PostgreSQL tables and two read-only reports in one grid, with buttons enabled according to
 * the role chosen at login. LoadTable fills a fresh DataTable that the grid binds to, and it
 * records which table is current. Grid edits go into that DataTable, and SaveRow and DeleteRow
 * push them back through an NpgsqlDataAdapter with a command builder. DeleteRow runs in a
 * transaction and first removes dependent grades. Logout swaps in a new window after a fresh
 * login. Status text and error boxes report the outcome of each step.
 */
using Npgsql;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace ych
{
    public partial class MainWindow : Window
    {
        private readonly string _userRole;
        private readonly string _connectionString = Properties.Settings.Default.ConnectionString;
        /// <summary>
        /// Empty while a report is shown; AddRow and SaveRow then return at once.
        /// </summary>
        private string _currentTable = "";
        /// <summary>
        /// Replaced on every load; the grid edits this table through its DefaultView, and SaveRow
        /// and DeleteRow write it back.
        /// </summary>
        private DataTable _dataTable = new DataTable();

        public MainWindow(string userRole)
        {
            InitializeComponent();
            _userRole = userRole;
            ApplySecurity();
        }

        private void ApplySecurity()
        {
            // Role strings come straight from the users table; any role other than these three
            // leaves every button as defined in the window.
            if (_userRole == "admin")
            {
                RoleLabel.Text = "Роль: Администратор";
            }
            else if (_userRole == "teacher")
            {
                RoleLabel.Text = "Роль: Преподаватель";
                // Преподаватель не может удалять данные (в соответствии с заданием)
                BtnDelete.IsEnabled = false;
                // Teachers see a dimmed, disabled delete button, and DeleteRow also refuses anyone
                // who is not admin.
                BtnDelete.Opacity = 0.4;
            }
            else if (_userRole == "student")
            {
                RoleLabel.Text = "Роль: Студент";
                // Студент только просматривает, кнопки изменения скрыты
                BtnAdd.Visibility = Visibility.Collapsed;
                BtnDelete.Visibility = Visibility.Collapsed;
                // Упрощаем меню для студента
                BtnStudents.Visibility = Visibility.Collapsed;
                BtnTeachers.Visibility = Visibility.Collapsed;
                // Students keep only the subject and grade navigation and the reports.
                BtnGroups.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// An empty query means "show the whole table" and enables editing; a supplied query is
        /// treated as a read-only report.
        /// </summary>
        private void LoadTable(string table, string title, string query = "")
        {
            _currentTable = table;
            TitleText.Text = title;

            bool isSimpleTable = string.IsNullOrEmpty(query);
            // Только админ и препод могут править вручную
            bool canEdit = (_userRole == "admin" || _userRole == "teacher");

            // Показываем панель управления только для таблиц
            ActionPanel.Visibility = (isSimpleTable && canEdit) ? Visibility.Visible : Visibility.Collapsed;

            // ORDER BY 1 sorts by the first column, whatever it is; the table name comes only from
            // the fixed navigation handlers.
            string sql = isSimpleTable ? $"SELECT * FROM {table} ORDER BY 1" : query;

            try
            {
                using (var conn = new NpgsqlConnection(_connectionString))
                {
                    conn.Open();
                    using (var adapter = new NpgsqlDataAdapter(sql, conn))
                    {
                        // A new DataTable discards any unsaved edits from the previous view.
                        _dataTable = new DataTable();
                        adapter.Fill(_dataTable);

                        // Студенты и отчеты - только чтение
                        MainGrid.IsReadOnly = (_userRole == "student") || (!isSimpleTable);
                        MainGrid.ItemsSource = _dataTable.DefaultView;
                        SetStatus($"Загружено строк: {_dataTable.Rows.Count}");
                    }
                }
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        // --- НАВИГАЦИЯ ---
        private void ShowStudents(object s, RoutedEventArgs e) => LoadTable("students", "Студенты");
        /// <summary>
        /// Each navigation button reloads its table, so unsaved grid edits are lost when switching.
        /// </summary>
        private void ShowSubjects(object s, RoutedEventArgs e) => LoadTable("subjects", "Предметы");
        private void ShowTeachers(object s, RoutedEventArgs e) => LoadTable("teachers", "Преподаватели");
        private void ShowGroups(object s, RoutedEventArgs e) => LoadTable("groups", "Группы");
        private void ShowGrades(object s, RoutedEventArgs e) => LoadTable("grades", "Оценки");

        // --- ОТЧЕТЫ ---
        private void ShowFailing(object s, RoutedEventArgs e)
        {
            // Lists every grade of 2 with the student, group and subject, grouped by subject and
            // then by surname.
            string query = @"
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
                ORDER BY sub.title, s.last_name";
            // The empty table name clears _currentTable, which hides the action panel and disables
            // add and save.
            LoadTable("", "Неуспевающие студенты", query);
        }

        private void ShowAvg(object s, RoutedEventArgs e)
        {
            // The numeric cast lets ROUND keep two decimals, e.g. grades 5, 4, 4 give 4.33;
            // grouping by record_book_id keeps students with the same name apart.
            string query = @"
                SELECT s.last_name                     AS фамилия,
                       s.first_name                    AS имя,
                       ROUND(AVG(g.grade::NUMERIC), 2) AS средний_балл
                FROM grades g
                JOIN students s ON g.record_book_id = s.record_book_id
                GROUP BY s.record_book_id, s.last_name, s.first_name
                ORDER BY средний_балл DESC";
            LoadTable("", "Средний балл по студентам", query);
        }

        // --- CRUD (Через DataAdapter) ---
        private void AddRow(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentTable)) return;
            // NewRow gives a row in the Added state whose values the user then fills in the grid.
            _dataTable.Rows.Add(_dataTable.NewRow());
            // Scrolls to the last grid item so the new row is visible.
            MainGrid.ScrollIntoView(MainGrid.Items[MainGrid.Items.Count - 1]);
            SetStatus("Заполните новую строку и нажмите Сохранить");
        }

        private void SaveRow(object s, RoutedEventArgs e)
        {
            // Example: after two Add clicks where only one row was filled, step 1 drops the blank
            // row and only the filled one is inserted.
            if (string.IsNullOrEmpty(_currentTable)) return;

            // 1. Удаляем из таблицы пустые черновики новых строк (Added).
            foreach (DataRow row in _dataTable.Select())
            {
                // Select() returns a separate array, so deleting rows inside the loop does not
                // disturb the iteration.
                if (row.RowState == DataRowState.Added)
                {
                    bool isEmpty = true;
                    foreach (DataColumn col in _dataTable.Columns)
                    {
                        // A cell holding an empty string also counts as blank.
                        if (row[col] != DBNull.Value && !string.IsNullOrEmpty(row[col].ToString()))
                        {
                            isEmpty = false;
                            break;
                        }
                    }
                    if (isEmpty)
                    {
                        // Deleting a row still in the Added state removes it outright, so no
                        // DELETE is ever sent for it.
                        row.Delete();
                    }
                }
            }

            // 2. Проверка грязных строк
            if (_dataTable.GetChanges() == null)
            {
                SetStatus("Пустые строки удалены. Заполните данные.");
                return;
            }

            try
            {
                using (var conn = new NpgsqlConnection(_connectionString))
                {
                    conn.Open();
                    // WHERE 1=0 fetches no rows but gives the command builder the column schema it
                    // uses to build INSERT, UPDATE and DELETE commands.
                    using (var adapter = new NpgsqlDataAdapter($"SELECT * FROM selrelia_dp.{_currentTable} WHERE 1=0", conn))
                    {
                        using (var builder = new NpgsqlCommandBuilder(adapter))
                        {
                            // Sends every pending change in the table, not just the latest row.
                            adapter.Update(_dataTable);
                            _dataTable.AcceptChanges();
                            SetStatus("Данные успешно сохранены");
                            // Reloads the table so the grid shows the rows as they are now stored.
                            LoadTable(_currentTable, TitleText.Text);
                        }
                    }
                }
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private void DeleteRow(object s, RoutedEventArgs e)
        {
            // Проверка прав
            if (_userRole != "admin")
            {
                // This check holds even if the button is somehow enabled for a non-admin.
                ShowError("Недостаточно прав для удаления");
                return;
            }

            // Nothing happens unless a grid row is selected.
            if (!(MainGrid.SelectedItem is DataRowView row)) return;

            var confirm = MessageBox.Show("Удалить выбранную запись? (Все связанные оценки тоже будут удалены)", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // Получаем ID удаляемой записи (record_book_id для студентов, id для предметов)
                object rowId = _currentTable == "students" ? row["record_book_id"] : _currentTable == "subjects" ? row["id"] : null;

                // Only students and subjects supply a key, so for other tables rowId stays null
                // and no grades are removed.
                using (var conn = new NpgsqlConnection(_connectionString))
                {
                    conn.Open();

                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            // 1. Сначала удаляем все оценки этого студента или предмета (Каскадное удаление)
                            // Это требуется, так как record_book_id - ключ, и удалить его нельзя, если есть ссылки
                            string delGrades = $"DELETE FROM selrelia_dp.grades WHERE {(_currentTable == "students" ? "record_book_id" : "subject_id")} = @id";
                            // Example: deleting the student with record_book_id 1001 first runs
                            // DELETE FROM grades WHERE record_book_id = 1001.
                            if (rowId != null)
                            {
                                // Passing the transaction keeps the grade delete and the row
                                // delete in one unit.
                                using (var cmdG = new NpgsqlCommand(delGrades, conn, trans))
                                {
                                    cmdG.Parameters.AddWithValue("id", rowId);
                                    cmdG.ExecuteNonQuery();
                                }
                            }

                            // 2. Затем удаляем саму запись (студента/предмет/преподавателя)
                            row.Row.Delete();

                            // В этой реализации мы полагаемся на CommandBuilder
                            using (var adapter = new NpgsqlDataAdapter($"SELECT * FROM selrelia_dp.{_currentTable} WHERE 1=0", conn))
                            {
                                // Enlists the adapter's select command in the transaction that
                                // already holds the grade delete.
                                adapter.SelectCommand.Transaction = trans;
                                // Прочие несохранённые правки принимаются только после Commit, иначе откат их потеряет
                                adapter.AcceptChangesDuringUpdate = false;
                                using (var builder = new NpgsqlCommandBuilder(adapter))
                                {
                                    // Any other unsaved edits in the table are written in this
                                    // same transaction along with the delete.
                                    adapter.Update(_dataTable);
                                }
                            }

                            // Local changes are accepted only after the commit succeeds, so a
                            // rollback leaves them pending.
                            trans.Commit();
                            _dataTable.AcceptChanges();
                            SetStatus("Запись и связанные данные удалены");
                        }
                        catch
                        {
                            // Rolling back undoes the grade delete as well; the rethrow sends the
                            // error to the outer handler.
                            trans.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Restores the locally deleted row so the grid matches the database again.
                row.Row.RejectChanges(); // Отменяем локальное удаление
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Hides this window while a new login runs; on success, the new window is made the
        /// application's main window before this one closes, so OnMainWindowClose follows the new
        /// window.
        /// </summary>
        private void Logout_Click(object s, RoutedEventArgs e)
        {
            var login = new LoginWindow();
            Hide();
            if (login.ShowDialog() == true)
            {
                var mainWindow = new MainWindow(login.UserRole);
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
            }
            this.Close();
        }

        private void SetStatus(string msg) => StatusText.Text = msg;
        /// <summary>
        /// Errors are written to the status bar and also shown in a modal box.
        /// </summary>
        private void ShowError(string msg)
        {
            StatusText.Text = $"Ошибка: {msg}";
            MessageBox.Show(msg, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
