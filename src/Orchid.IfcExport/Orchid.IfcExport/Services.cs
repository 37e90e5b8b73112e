/*
 * Keeps a single Revit transaction that node calls share, started on demand, committed by
 * TransactionDone or TransactionEnd and rolled back by KillTransactionManager. It also turns enum
 * names or numbers into defined enum values.
 */
using System;

using Orchid.Notifications;

namespace Orchid.Internals
{
    internal static class Services
    {
        private static Autodesk.Revit.DB.Transaction transaction;

        internal static void TransactionEnsure(Autodesk.Revit.DB.Document document, string name)
        {
            // While a transaction is open, later calls reuse it even when they pass another
            // document.
            if (transaction == null)
            {
                transaction = new Autodesk.Revit.DB.Transaction(document, name);
                transaction.Start();
            }
        }

        internal static void TransactionDone()
        {
            transaction?.Commit();
            transaction = null;
        }

        internal static void TransactionEnd(Revit.Application.Document document)
        {
            TransactionDone();
        }

        // a node that failed may have left its transaction open
        internal static void KillTransactionManager()
        {
            transaction?.RollBack();
            transaction = null;
        }

        internal static object ParseToEnum(Type enumType, object value)
        {
            try
            {
                // Enum.Parse matches names case-sensitively, and ToObject throws for a
                // non-integral value such as 1.5; IsDefined then refuses numbers such as 99 that
                // name no member.
                object result = value is string name ? Enum.Parse(enumType, name) : Enum.ToObject(enumType, value);
                if (Enum.IsDefined(enumType, result))
                {
                    return result;
                }
            }
            catch (Exception) { }
            throw new Exception(IfcBaseNotif.InvalidEnumType);
        }
    }
}
