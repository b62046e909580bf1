/*
 * Holds the settings of one scheduled task, filled from a row of the task query, and lazily loads
 * the companies the task applies to. The DataRow constructor maps each column to a field.
 * GetSocietatiTask queries the companies once per instance and reuses the result afterwards.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;

namespace PelreRex
{
    public class TaskInfo
    {
        public Guid Uid;
        public int Id;
        public string Name;
        public string Type;
        public bool Enabled;
        public int NrSalvari;
        public TipLog NivelLog;
        public bool InchideCalc;
        public bool MentenantaBd;
        public decimal? IdLeg;
        public int NrZile;
        public bool ReplicareEmail;
        public byte Status;
        public int? ScheduleId;
        public DateTime StartTime;
        public DateTime? DataReferinta;
        public DateTime? StartDateTime;
        public DateTime? EndDateTime;
        public string CronosExpr;
        public string ScheduleName;
        public bool MailUsr;
        private DataTable _cacheSocietati;

        public TaskInfo()
        {
        }

        /// <summary>
        /// Name, Type and ScheduleName are trimmed without a null check, so a NULL in any of those
        /// columns throws here. CronosExpr may be NULL. StartTime is not set by this constructor.
        /// </summary>
        public TaskInfo(DataRow rowTask)
        {
            Uid = rowTask.Field<Guid>("uid");
            Id = rowTask.Field<int>("id");
            Name = rowTask.Field<string>("name").Trim();
            Type = rowTask.Field<string>("type").Trim();
            Enabled = rowTask.Field<bool>("enabled");
            NrSalvari = rowTask.Field<int>("nr_salvari");
            // Only 0 maps to Normal, and any other stored byte, such as 1 or 5, becomes Detaliat.
            NivelLog = rowTask.Field<byte>("nivel_log") == 0 ? TipLog.Normal : TipLog.Detaliat;
            InchideCalc = rowTask.Field<bool>("inchide_calc");
            MentenantaBd = rowTask.Field<bool>("mentenanta_bd");
            IdLeg = rowTask.Field<decimal?>("id_leg");
            NrZile = rowTask.Field<int>("nr_zile");
            ReplicareEmail = rowTask.Field<bool>("replicare_email");
            Status = rowTask.Field<byte>("status");
            ScheduleId = rowTask.Field<int?>("schedule_id");
            DataReferinta = rowTask.Field<DateTime?>("data_referinta");
            StartDateTime = rowTask.Field<DateTime?>("start_datetime");
            EndDateTime = rowTask.Field<DateTime?>("end_datetime");
            CronosExpr = rowTask.Field<string>("cronos_expr")?.Trim();
            ScheduleName = rowTask.Field<string>("schedule_name").Trim();
            MailUsr = rowTask.Field<bool>("mail_usr");
        }

        /// <summary>
        /// Cached after the first call, so later changes in the database are not seen by this
        /// instance. The query drops rows with an empty name and names for which DB_ID finds no
        /// database on the server, so every returned name refers to an existing database.
        /// </summary>
        public DataTable GetSocietatiTask()
        {
            return _cacheSocietati ?? (_cacheSocietati = Sql.ExecuteQuery(@"SELECT TRIM(denumire) AS denumire, id_soc FROM xecutive.dbo.tasks_societati_view WHERE id_task = @id_task AND denumire != '' AND DB_ID(denumire) IS NOT NULL", new SqlParameter[] { new SqlParameter("@id_task", Id) }));
        }
    }
}
