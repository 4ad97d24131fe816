/*
 * Writes an error and lifecycle log to a text file on the user's Desktop, and hooks every global
 * exception source WPF and .NET expose so that crashes leave a trace. OnStartup writes a header,
 * subscribes the handlers and the Exit footer. Every handler, and the public Log and LogException
 * entry points, funnel into WriteException and WriteLog. WriteLog holds the one piece of shared
 * state, a lock, so lines from the UI thread and background threads are appended one at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MeltaLin
{
    public partial class App : Application
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Recomputed on each access. If the Desktop folder path comes back empty, Path.Combine
        /// yields just the file name, so the log lands in the current working directory.
        /// </summary>
        private static string LogFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "cydator-error.txt"
                );
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The header is written before the handlers are attached, so an exception thrown here
            // is not logged.
            WriteLog("MELTALIN - LOG DE ERROS");
            WriteLog("Iniciado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            WriteLog("----------------------------------------");

            DispatcherUnhandledException += App_DispatcherUnhandledException;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            Dispatcher.UnhandledException += Dispatcher_UnhandledException;

            Exit += App_Exit;
        }

        private void App_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            WriteException("ERRO WPF / DISPATCHER", e.Exception);

            try
            {
                MessageBox.Show(
                    "O Cydator encontrou um erro.\n\n" +
                    "O erro foi salvo em:\n" +
                    LogFilePath + "\n\n" +
                    e.Exception.Message,
                    "MeltaLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            catch
            {

            }

            // Marking the exception handled keeps the dispatcher loop and the application running
            // instead of terminating.
            e.Handled = true;
        }

        private void Dispatcher_UnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            WriteException("ERRO DISPATCHER GLOBAL", e.Exception);

            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            WriteLog("========================================");
            WriteLog("ERRO NÃO TRATADO - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            WriteLog("IsTerminating: " + e.IsTerminating);

            // ExceptionObject is typed as object and may not derive from Exception, so the else
            // branch logs its text or a placeholder.
            Exception ex = e.ExceptionObject as Exception;

            if (ex != null)
            {
                WriteException("APPDOMAIN", ex);
            }
            else
            {
                WriteLog(e.ExceptionObject?.ToString() ?? "ExceptionObject nulo.");
            }

            WriteLog("========================================");
        }

        private void TaskScheduler_UnobservedTaskException(
            object sender,
            UnobservedTaskExceptionEventArgs e)
        {
            WriteException("ERRO TASK NÃO OBSERVADA", e.Exception);

            // Marks the task exception as observed so the runtime treats it as handled rather than
            // escalating it.
            e.SetObserved();
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            WriteLog("----------------------------------------");
            WriteLog("Aplicativo encerrado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            WriteLog("ExitCode: " + e.ApplicationExitCode);
            WriteLog("========================================");
        }

        /// <summary>
        /// Prefixes a millisecond timestamp, for example "[14:03:07.042] message", unlike the
        /// date-stamped section headers.
        /// </summary>
        public static void Log(string message)
        {
            WriteLog("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message);
        }

        public static void LogException(string location, Exception exception)
        {
            WriteException(location, exception);
        }

        private static void WriteException(string title, Exception exception)
        {
            WriteLog("========================================");
            WriteLog(title + " - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            WriteLog("Tipo: " + exception.GetType().FullName);
            WriteLog("Mensagem: " + exception.Message);
            WriteLog("StackTrace:");
            WriteLog(exception.StackTrace ?? "(sem StackTrace)");

            // Walks only the InnerException chain. For example, A wrapping B wrapping C logs A,
            // then level 1 for B, then level 2 for C. An AggregateException contributes only its
            // first inner exception here.
            Exception inner = exception.InnerException;
            int level = 1;

            while (inner != null)
            {
                WriteLog("--- INNER EXCEPTION " + level + " ---");
                WriteLog("Tipo: " + inner.GetType().FullName);
                WriteLog("Mensagem: " + inner.Message);
                WriteLog("StackTrace:");
                WriteLog(inner.StackTrace ?? "(sem StackTrace)");

                inner = inner.InnerException;
                level++;
            }

            WriteLog("========================================");
        }

        private static void WriteLog(string text)
        {
            try
            {
                // The lock covers a single line, so lines from two concurrent WriteException calls
                // can still alternate with each other in the file.
                lock (LogLock)
                {
                    string folder = Path.GetDirectoryName(LogFilePath);

                    if (!string.IsNullOrWhiteSpace(folder) &&
                        !Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    File.AppendAllText(
                        LogFilePath,
                        text + Environment.NewLine
                    );
                }
            }
            catch
            {

            }
        }
    }
}
