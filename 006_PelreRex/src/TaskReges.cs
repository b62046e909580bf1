namespace PelreRex
{
    /// <summary>
    /// For each company of the task, runs its procedure Tasks_Reges in the company database.
    /// </summary>
    internal class TaskReges() : TaskProceduraSocietati("Tasks_Reges", "Eroare Reges");
}
