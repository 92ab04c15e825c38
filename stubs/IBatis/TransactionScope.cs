// Stand-in for iBATIS.NET's IBatisNet.Common.Transaction.TransactionScope: wraps System.Transactions.TransactionScope so MySql.Data connections opened inside it share one transaction, rolled back unless Complete() was called.
using System;
using System.Transactions;

namespace IBatisNet.Common.Transaction
{
    public class TransactionScope : IDisposable
    {
        readonly System.Transactions.TransactionScope scope;

        public TransactionScope()
        {
            // ReadCommitted: Serializable (the System.Transactions default) would make MariaDB take
            // shared locks on every row read inside the scope.
            var options = new TransactionOptions {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = TransactionManager.DefaultTimeout
            };
            scope = new System.Transactions.TransactionScope(TransactionScopeOption.Required, options);
        }

        public void Complete()
        {
            scope.Complete();
        }

        public void Dispose()
        {
            scope.Dispose();
        }
    }
}
