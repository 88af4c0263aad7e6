/*
 * Checks a login and password against the users table in PostgreSQL and exposes the matched role
 * to the caller. Each attempt, successful or not, is also written to a login log table. On success
 * the dialog returns true and closes; on a failed match it shows an inline error and stays open.
 * Database failures appear in a message box.
 */
using Npgsql;
using System;
using System.Windows;

namespace ych
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only after a successful match; App and the logout handler read it after ShowDialog
        /// returns true.
        /// </summary>
        public string UserRole { get; private set; }

        // Строка подключения
        private readonly string _connString = Properties.Settings.Default.ConnectionString;

        public LoginWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string login = LoginBox.Text.Trim();
            string pass = PassBox.Password;

            // The login is trimmed but the password is checked exactly as typed.
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(pass))
            {
                ShowError("Заполните все поля");
                return;
            }

            try
            {
                using (var conn = new NpgsqlConnection(_connString))
                {
                    conn.Open();
                    // Проверяем пользователя (в задании таблица users должна быть заполнена)
                    string sql = "SELECT role FROM selrelia_dp.users WHERE login = @l AND password = crypt(@p, password)";

                    // crypt(@p, password) hashes the typed password with the stored hash as salt,
                    // so a row comes back only when the two hashes match.
                    using (var cmd = new NpgsqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("l", login);
                        cmd.Parameters.AddWithValue("p", pass);

                        object result = cmd.ExecuteScalar();

                        // No matching user yields null from ExecuteScalar, and a NULL role yields
                        // DBNull; either one counts as a failed login.
                        if (result != null && result != DBNull.Value)
                        {
                            UserRole = result.ToString();
                            LogToDatabase(login, UserRole, "Успешно"); // Запись в лог

                            // Setting DialogResult makes ShowDialog return true to the caller.
                            DialogResult = true;
                            Close();
                        }
                        else
                        {
                            ShowError("Неверный логин или пароль");
                            LogToDatabase(login, "unknown", "Ошибка входа");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка БД: " + ex.Message, "Внимание");
            }
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
            // Every error clears the password and puts focus back on it, so the next try starts
            // with a fresh password.
            PassBox.Clear();
            PassBox.Focus();
        }

        // Метод логирования (требование "Мониторинг входов")
        private void LogToDatabase(string login, string role, string status)
        {
            // Logging opens its own connection, and any failure is swallowed, so a broken log
            // never blocks or changes the login result.
            try
            {
                using (var conn = new NpgsqlConnection(_connString))
                {
                    conn.Open();
                    // Предполагаем наличие таблицы login_logs
                    string sql = "INSERT INTO selrelia_dp.login_logs (user_role, status, login_time) VALUES (@r, @s, NOW())";
                    using (var cmd = new NpgsqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("r", role);
                        cmd.Parameters.AddWithValue("s", status);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* Игнорируем ошибки логов */ }
        }
    }
}
