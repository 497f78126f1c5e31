// Stand-in for the AMP host SDK (ModuleShared): action results and running tasks.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModuleShared
{
    public class ActionResult
    {
        public bool Status { get; set; }
        public string Reason { get; set; }

        public ActionResult() { }
        public ActionResult(bool Status, string Reason = null) { this.Status = Status; this.Reason = Reason; }

        public static ActionResult Success => new ActionResult(true);
        public static ActionResult Failure => new ActionResult(false);
        public static ActionResult AccessDenied => new ActionResult(false, "Access denied");
        public static ActionResult FailureReason(string Reason) => new ActionResult(false, Reason);
        public static ActionResult AccessDeniedReason(string Reason) => new ActionResult(false, Reason);
        public static ActionResult FromBool(bool Status) => new ActionResult(Status);
        public static ActionResult FromException(Exception ex) => new ActionResult(false, ex.Message);

        public static implicit operator ActionResult(bool Status) => new ActionResult(Status);
        public static implicit operator ActionResult(Exception ex) => FromException(ex);
        public static implicit operator bool(ActionResult result) => result?.Status == true;
    }

    public class ActionResult<T> : ActionResult
    {
        public T Result { get; set; }

        public ActionResult() { }
        public ActionResult(T Result) : base(true) { this.Result = Result; }
        public ActionResult(bool Status, T Result, string Reason = null) : base(Status, Reason) { this.Result = Result; }

        public static new ActionResult<T> Failure => new ActionResult<T>(false, default);
        public static new ActionResult<T> Success(T Result) => new ActionResult<T>(Result);
        public static new ActionResult<T> FailureReason(string Reason) => new ActionResult<T>(false, default, Reason);

        public static implicit operator ActionResult<T>(T Result) => new ActionResult<T>(Result);
        public static implicit operator ActionResult<T>(Exception ex) => new ActionResult<T>(false, default, ex.Message);
    }

    public enum TaskState { Running, Completed, Failed }

    /// <summary>A long action the host shows with its progress; awaitable until it ends.</summary>
    public class RunningTask : ActionResult
    {
        private readonly TaskCompletionSource<TaskState> completion = new TaskCompletionSource<TaskState>(TaskCreationOptions.RunContinuationsAsynchronously);
        private int progress;

        public RunningTask() : base(true) { }
        public RunningTask(object Context) : this() { }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public TaskState State { get; set; } = TaskState.Running;
        public bool FastTask { get; set; }

        public int ProgressPercent {
            get => progress;
            set { progress = value; ProgressChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler<EventArgs> ProgressChanged;
        public event EventHandler<EventArgs> Ended;

        public void End(TaskState State, string Reason = null)
        {
            this.State = State;
            Status = State != TaskState.Failed;
            this.Reason = Reason ?? this.Reason;
            if (completion.TrySetResult(State)) { Ended?.Invoke(this, EventArgs.Empty); }
        }

        public Task WaitForCompletionAsync() => completion.Task;
    }
}
