using System.Transactions;
using Microsoft.Data.Sqlite;

namespace ToolControlDatabase
{
    /// <summary>
    /// A SQLite connection that joins an ambient <see cref="TransactionScope"/> when asked to
    /// (EnlistTransaction): it begins a local transaction that commits or rolls back with the scope.
    /// Commands made through <see cref="DalFactory.GetDbCommand"/> run inside it.
    /// </summary>
    internal sealed class SqliteScopeConnection : SqliteConnection, IEnlistmentNotification
    {
        private SqliteTransaction mScopeTransaction;

        //---------------------------------------------------------------------------------------------
        public SqliteScopeConnection(string connectionString)
            : base(connectionString)
        {
        }

        //---------------------------------------------------------------------------------------------
        public override void EnlistTransaction(Transaction transaction)
        {
            if (transaction == null || mScopeTransaction != null)
                return;
            mScopeTransaction = BeginTransaction();
            transaction.EnlistVolatile(this, EnlistmentOptions.None);
        }

        //---------------------------------------------------------------------------------------------
        void IEnlistmentNotification.Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        //---------------------------------------------------------------------------------------------
        void IEnlistmentNotification.Commit(Enlistment enlistment)
        {
            mScopeTransaction.Commit();
            EndScope(enlistment);
        }

        //---------------------------------------------------------------------------------------------
        void IEnlistmentNotification.Rollback(Enlistment enlistment)
        {
            mScopeTransaction.Rollback();
            EndScope(enlistment);
        }

        //---------------------------------------------------------------------------------------------
        void IEnlistmentNotification.InDoubt(Enlistment enlistment)
        {
            mScopeTransaction.Rollback();
            EndScope(enlistment);
        }

        //---------------------------------------------------------------------------------------------
        private void EndScope(Enlistment enlistment)
        {
            mScopeTransaction.Dispose();
            mScopeTransaction = null;
            enlistment.Done();
        }
    }
}
