namespace PelreRex
{
    /// <summary>
    /// For each company of the task, runs its procedure Tasks_Rapoarte in the company database.
    /// </summary>
    internal class TaskRapoarte() : TaskProceduraSocietati("Tasks_Rapoarte", "Eroare rapoarte");
}
