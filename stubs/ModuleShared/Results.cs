// Stand-in for the host SDK's (ModuleShared) action results and running tasks.
namespace ModuleShared
{
    public class ActionResult
    {
        public bool Status { get; set; }
        public string Reason { get; set; }
        public string ReasonUrl { get; set; }

        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult Failure => new ActionResult();

        public static ActionResult FailureReason(string reason, string url = null) => new ActionResult { Reason = reason, ReasonUrl = url };

        public static ActionResult FromBool(bool status) => new ActionResult { Status = status };

        public override string ToString() => Status ? "Success" : "Failed" + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
    }

    public class ActionResult<T> : ActionResult
    {
        public T Result { get; set; }

        public new static ActionResult<T> Success(T result) => new ActionResult<T> { Status = true, Result = result };

        public static ActionResult<T> FailureReason(string reason, T result) => new ActionResult<T> { Reason = reason, Result = result };
    }

    public class RunningTask : ActionResult
    {
        private readonly TaskCompletionSource completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentTaskId { get; set; }
        public string Name { get; }
        public string Description { get; set; }
        public string Speed { get; set; }
        public int ProgressPercent { get; set; }
        public bool IsIndeterminate { get; set; }
        public bool FastDismiss { get; set; }
        public TaskState State { get; private set; } = TaskState.Running;

        // Raised when the task pushes its progress and when it ends.
        public event EventHandler Updated;

        public RunningTask(string name, string description = "")
        {
            Name = name;
            Description = description;
        }

        public void End(TaskState state, string reason = null)
        {
            lock (completion)
            {
                if (State != TaskState.Running)
                {
                    return;
                }
                State = state;
                Status = state == TaskState.Completed;
                Reason = reason;
            }
            Updated?.Invoke(this, EventArgs.Empty);
            completion.TrySetResult();
        }

        public Task WaitForCompletionAsync() => completion.Task;

        public RunningTask Run(Action<RunningTask> action)
        {
            Task.Run(() =>
            {
                try
                {
                    action(this);
                    End(TaskState.Completed);
                }
                catch (Exception e)
                {
                    End(TaskState.Failed, e.Message);
                }
            });
            return this;
        }

        public void PushUpdates(bool final)
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString() => $"{Name}: {State}" + (Reason == null ? "" : " - " + Reason);

        public static RunningTask FailureReason(string reason, string url = null, string urlTitle = null)
        {
            var task = new RunningTask(urlTitle ?? reason) { ReasonUrl = url };
            task.End(TaskState.Failed, reason);
            return task;
        }
    }
}
