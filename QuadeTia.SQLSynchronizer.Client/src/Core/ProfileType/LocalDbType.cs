namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    public enum LocalDbType
    {
        FullBlownSqlServerTargetDb,
        /// <summary>
        /// A SQL Server Express .mdf file attached as a user instance.
        /// </summary>
        SqlExpressMdfFileTargetDb
    }
}
