namespace Unity.Jobs
{
    /// <summary>Only `using Unity.Jobs;` appears in the game; this job interface gives the namespace a type.</summary>
    public interface IJob
    {
        void Execute();
    }
}
