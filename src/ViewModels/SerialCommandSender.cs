/*
 * Serializes string commands to a serial port in the background. SendCommand queues a command and
 * starts a single worker task if none is running. The worker drains the queue, writes each command
 * as a line, and waits 1500 ms before the next one. Commands are dropped, with a console message,
 * when the port is null or closed.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrovan.ViewModels
{
    public class SerialCommandSender
    {
        private readonly SerialPort _serialPort;
        private readonly ConcurrentQueue<string> _commandQueue = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Marks that a worker task is draining the queue, so later calls only enqueue.
        /// </summary>
        private bool _isSending = false;

        public SerialCommandSender(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        public void SendCommand(string command)
        {
            try
            {
                _commandQueue.Enqueue(command);
                StartSendingLoop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Serial] Error enqueueing command: " + ex.Message);
            }
        }

        private void StartSendingLoop()
    {
        // A command queued while a worker runs is picked up by that worker's loop instead of
        // starting a second one.
        if (_isSending) return;
        _isSending = true;

        Task.Run(async () =>
        {
            // The worker ends once the queue is empty and clears the flag, so the next SendCommand
            // starts a new one.
            while (_commandQueue.TryDequeue(out var cmd))
            {
                await _semaphore.WaitAsync(); // chờ lượt

                try
                {
                    if (_serialPort?.IsOpen == true)
                    {
                        _serialPort.WriteLine(cmd);

                        Console.WriteLine("[Serial] Sent: " + cmd);
                    }
                    else
                    {
                        Console.WriteLine("[Serial] Port not open. Cannot send: " + cmd);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Serial] Error sending: " + ex.Message);
                }

                // The delay runs even after a failed or skipped write, so commands are always sent
                // at least 1.5 s apart.
                await Task.Delay(1500); // để đảm bảo lệnh được xử lý trước khi gửi tiếp
                _semaphore.Release();
            }

            _isSending = false;
        });
    }

    }
}
