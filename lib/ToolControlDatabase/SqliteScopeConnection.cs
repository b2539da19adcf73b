using System.Transactions;
using Microsoft.Data.Sqlite;

namespace ToolControlDatabase
{
    /// <summary>
    /// A SQLite connection that joins the ambient <see cref="TransactionScope"/> when it is opened
    /// inside one (or when EnlistTransaction is called): it begins a local transaction that commits
    /// or rolls back with the scope. Commands made through <see cref="DalFactory.GetDbCommand"/> run
    /// inside it. Closing the connection before its scope ends defers the close to the scope's end,
    /// so the scope's work is not lost.
    /// </summary>
    internal sealed class SqliteScopeConnection : SqliteConnection, IEnlistmentNotification
    {
        private SqliteTransaction mScopeTransaction;
        private bool mCloseWhenScopeEnds;

        //---------------------------------------------------------------------------------------------
        public SqliteScopeConnection(string connectionString)
            : base(connectionString)
        {
        }

        //---------------------------------------------------------------------------------------------
        public override void Open()
        {
            base.Open();
            EnlistTransaction(System.Transactions.Transaction.Current);
        }

        //---------------------------------------------------------------------------------------------
        public override void Close()
        {
            if (mScopeTransaction != null)
            {
                mCloseWhenScopeEnds = true;
                return;
            }
            base.Close();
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
            if (mCloseWhenScopeEnds)
            {
                mCloseWhenScopeEnds = false;
                base.Close();
            }
            enlistment.Done();
        }
    }
}
