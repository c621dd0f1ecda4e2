/*
 * Supplies the database context through two lazily created instances, Ins and Ins_Socket. Each is
 * a separate DataProvider holding its own BilliardsDatabaseEntities in Data. The class also writes
 * timestamped entries to log.txt in the current directory.
 */
using Lorrovan.ViewModels;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;

namespace Lorrovan.Models
{
    class DataProvider:BaseViewModels
    {
        public static DataProvider Ins_Socket
        {
            // The first read creates the instance. Assigning null through the setter makes the
            // next read build a fresh one with a new context.
            get { if (_ins_socket == null) _ins_socket = new DataProvider(); return _ins_socket; }
            set => _ins_socket = value;
        }
        public static DataProvider Ins
        {
            get { if (_ins == null) _ins = new DataProvider(); return _ins; }
            set => _ins = value;
        }

        private static DataProvider _ins;
        private static DataProvider _ins_socket;
        public BilliardsDatabaseEntities Data { get; set; }

        /// <summary>
        /// If creating the context throws, the exception text is logged and Data stays null. The
        /// instance is still returned and kept by Ins or Ins_Socket.
        /// </summary>
        private DataProvider()
        {
            try
            {
                Data = new BilliardsDatabaseEntities();
                // Environment.CurrentDirectory can change while the program runs, so the log goes
                // to whatever folder is current at construction.
                using (StreamWriter w = File.AppendText(Environment.CurrentDirectory + @"\log.txt"))
                {
                    Log("Bắt Đầu", w);
                }
            }
            catch (Exception ex)
            {
                // A failure to open the log file here is not caught, so it propagates out of the
                // constructor.
                using (StreamWriter w = File.AppendText(Environment.CurrentDirectory + @"\log.txt"))
                {
                    Log(ex.ToString(), w);
                }
            }
        }
        /// <summary>
        /// Writes one entry made of a heading line, the long time and long date from
        /// PreciseClockService, the message and a dashed separator. The caller owns and disposes
        /// the writer, and both long formats follow the current culture.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", PreciseClockService.Instance.CurrentTime.DateTime.ToLongTimeString(),
                PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }
    }
}
