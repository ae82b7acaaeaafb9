/*
 * Runs the operations for one port one at a time on a single background worker thread. Callers put
 * a work item into one of three queues by priority, release a semaphore and block until the worker
 * sets the item's Done event. The worker always takes from the highest-priority non-empty queue,
 * so High work goes first while items of equal priority keep their order. Dispose stops the worker
 * under the same lock Run uses, then completes every item still queued so that its caller returns.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using MotorMonitor.Model;



namespace ZensaVia
{
    #region 请求调度器

    public sealed class SerialRequestScheduler : IDisposable
    {
        /// <summary>
        /// Indexed by the RequestPriority value: 0 High, 1 Medium, 2 Low.
        /// </summary>
        private readonly ConcurrentQueue<IWorkItem>[] _queues;
        /// <summary>
        /// The count equals the queued items plus one release from Dispose; each Wait by the worker
        /// consumes one.
        /// </summary>
        private readonly SemaphoreSlim _signal;
        private readonly Thread _worker;
        private readonly object _gate = new object();
        /// <summary>
        /// Volatile because the worker reads it without taking _gate.
        /// </summary>
        private volatile bool _running;

        public SerialRequestScheduler(string portName)
        {
            _queues = new ConcurrentQueue<IWorkItem>[3];
            _queues[0] = new ConcurrentQueue<IWorkItem>();
            _queues[1] = new ConcurrentQueue<IWorkItem>();
            _queues[2] = new ConcurrentQueue<IWorkItem>();
            _signal = new SemaphoreSlim(0);
            _running = true;
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "SerialScheduler-" + portName;
            _worker.Start();
        }

        /// <summary>
        /// Blocks the calling thread until the worker has run the operation; a closed scheduler
        /// returns a PortError response without queueing. It must not be called from inside an
        /// operation running on this scheduler, because the worker would then wait on its own
        /// queue.
        /// </summary>
        public ModbusResponse Run(RequestPriority priority, Func<ModbusResponse> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            WorkItem item = new WorkItem(operation);
            // The check and the enqueue hold the same lock as Dispose, so an item is either
            // refused or queued before the final drain.
            lock (_gate)
            {
                if (!_running)
                {
                    return Disposed();
                }
                // The priority value is used directly as the queue index, so only the three
                // defined values are valid.
                _queues[(int)priority].Enqueue(item);
            }
            _signal.Release();
            item.Done.Wait();
            return item.Result;
        }

        public T Run<T>(RequestPriority priority, Func<T> operation) where T : class
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            GenericWorkItem<T> item = new GenericWorkItem<T>(operation);
            lock (_gate)
            {
                if (!_running)
                {
                    // Unlike the ModbusResponse overload, a closed scheduler yields null here, and
                    // an operation that throws also yields null. Null must therefore be read as
                    // failure.
                    return default(T);
                }
                _queues[(int)priority].Enqueue(item);
            }
            _signal.Release();
            item.Done.Wait();
            return item.Result;
        }

        private void WorkerLoop()
        {
            while (true)
            {
                // One Wait per item. The release from Dispose wakes the worker to see _running
                // false and exit, leaving any queued items for Dispose to complete.
                _signal.Wait();
                if (!_running)
                {
                    return;
                }
                IWorkItem item = Dequeue();
                if (item == null)
                {
                    // A wake-up with every queue empty is skipped.
                    continue;
                }
                try
                {
                    item.Execute();
                }
                catch
                {
                }
                finally
                {
                    // Done is set even if Execute throws, so the blocked caller always wakes.
                    item.Done.Set();
                }
            }
        }

        private IWorkItem Dequeue()
        {
            for (int i = 0; i < _queues.Length; i++)
            {
                IWorkItem item;
                if (_queues[i].TryDequeue(out item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears _running under _gate so no Run can enqueue afterwards, wakes the worker and waits
        /// up to 2000 ms for it to exit. Every item still queued is then completed: basic items get
        /// the closed-scheduler response, and generic ones keep a null Result. Later calls return
        /// at once.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (!_running)
                {
                    return;
                }
                _running = false;
            }
            _signal.Release();
            _worker.Join(2000);
            for (int queueIndex = 0; queueIndex < _queues.Length; queueIndex++)
            {
                IWorkItem item;
                while (_queues[queueIndex].TryDequeue(out item))
                {
                    WorkItem basicItem = item as WorkItem;
                    if (basicItem != null)
                    {
                        basicItem.Result = Disposed();
                    }
                    item.Done.Set();
                }
            }
        }

        private static ModbusResponse Disposed()
        {
            return new ModbusResponse { Status = CommStatus.PortError, ErrorMessage = "串口调度器已关闭。" };
        }

        private interface IWorkItem
        {
            ManualResetEventSlim Done { get; }
            void Execute();
        }

        /// <summary>
        /// Turns an exception from the operation, such as an argument error that Guard rethrows,
        /// into a PortError response carrying its message. The ModbusResponse Run therefore never
        /// throws for a failed operation.
        /// </summary>
        private sealed class WorkItem : IWorkItem
        {
            public Func<ModbusResponse> Operation { get; private set; }
            public ModbusResponse Result { get; set; }
            public ManualResetEventSlim Done { get; private set; }

            public WorkItem(Func<ModbusResponse> operation)
            {
                Operation = operation;
                Done = new ManualResetEventSlim(false);
            }

            public void Execute()
            {
                try
                {
                    Result = Operation();
                }
                catch (Exception ex)
                {
                    Result = new ModbusResponse
                    {
                        Status = CommStatus.PortError,
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        private sealed class GenericWorkItem<T> : IWorkItem where T : class
        {
            public Func<T> Operation { get; private set; }
            public T Result { get; set; }
            public ManualResetEventSlim Done { get; private set; }
            public GenericWorkItem(Func<T> operation) { Operation = operation; Done = new ManualResetEventSlim(false); }
            public void Execute() { try { Result = Operation(); } catch { Result = null; } }
        }
    }

    #endregion
}
