/*
 * Provides DbContext extension methods for entity writes and queries, and an exception type that
 * flattens an error chain into numbered lines. Each write first sets the entity's tracked state
 * through ChangeState and then commits with Save. Most helpers catch any exception and rewrap it
 * as EntityExtensionException, keeping the caught exception's message and its inner exception.
 * When an errorAction is supplied, it receives that exception and the helper returns false or
 * null; otherwise the wrapped exception is thrown. The GetFirst and GetSingle helpers have no
 * handler, so their exceptions reach the caller unwrapped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Runtime.Serialization;
using System.Linq.Expressions;
using System;

namespace System.Data.Entity
{
    [Serializable]
    public class EntityExtensionException : Exception
    {
        public EntityExtensionException()
        {
        }

        public EntityExtensionException(string message)
            : base(message)
        {
        }

        public EntityExtensionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected EntityExtensionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// Builds one entry per exception in the chain, starting with this exception's message,
        /// each formatted as "index - message". An entry is skipped when its message matches the
        /// text after the first " - " of an earlier entry. The index still advances on a skipped
        /// entry, so numbering can have gaps: messages A, B, A give "1 - A" and "2 - B". The
        /// counter is a byte, so in the default unchecked context it wraps to 0 after 255.
        /// </summary>
        public List<string> ErrorDetailList
        {
            get
            {
                // An empty or null message yields null rather than an empty list, and
                // ErrorDetailString depends on this.
                if (string.IsNullOrEmpty(this.Message))
                {
                    return null;
                }
                List<string> list = new List<string>();
                byte index = 1;
                list.Add(index + " - " + Message);
                for (Exception ex = this.InnerException; ex != null; ex = ex.InnerException)
                {
                    index++;
                    if (!list.Where(p => p.Substring(p.IndexOf(" - ") + 3) == ex.Message).Any())
                        list.Add(index + " - " + ex.Message);
                }
                return list;
            }
        }
        public string ErrorDetailString
        {
            get
            {
                // Each access to ErrorDetailList builds a new list, so the chain is walked once
                // for this check and again for the loop.
                if (this.ErrorDetailList == null)
                    return string.Empty;
                string result = string.Empty;
                // Every entry is preceded by a newline, so the result starts with one: "\n1 - A\n2
                // - B".
                this.ErrorDetailList.ForEach(f => result += "\n" + f);
                return result;
            }
        }
    }
}
namespace System.Data.Entity
{
    public static class EntityExtensions
    {
        /// <summary>
        /// Returns true only if SaveChanges reports at least one written entry. A save with nothing
        /// pending therefore returns false, just as a handled error does.
        /// </summary>
        static bool Save(DbContext context, Action<EntityExtensionException> errorAction)
        {
            try
            {
                return (context.SaveChanges() > 0);
            }
            catch (Exception exp)
            {
                // The new exception takes exp's message and inner exception but not exp itself.
                // ErrorDetailList's first entry is therefore exp's message, followed by the
                // messages of its inner exceptions.
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return false;
                }

                throw exception;
            }
        }
        static bool ChangeState(DbContext context, object entry, EntityState state, Action<EntityExtensionException> errorAction)
        {
            try
            {
                // Setting State through Entry attaches a detached entity to the context in the
                // given state, so the next SaveChanges issues the matching insert, delete or
                // update.
                context.Entry(entry).State = state;
                return true;
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return false;
                }

                throw exception;
            }
        }
        #region EntryProcess
        public static bool EntryAdd(this DbContext db, object entry, Action<EntityExtensionException> errorAction = null)
        {
            // Save runs only after the state change succeeds. If an errorAction already handled a
            // state failure, no save is attempted.
            if (!ChangeState(db, entry, EntityState.Added, errorAction))
                return false;
            else
                return Save(db, errorAction);
        }
        public static bool EntryDelete(this DbContext db, object entry, Action<EntityExtensionException> errorAction = null)
        {
            if (!ChangeState(db, entry, EntityState.Deleted, errorAction))
                return false;
            else
                return Save(db, errorAction);
        }
        public static bool EntryUpdate(this DbContext db, object entry, Action<EntityExtensionException> errorAction = null)
        {
            if (!ChangeState(db, entry, EntityState.Modified, errorAction))
                return false;
            else
                return Save(db, errorAction);
        }
        /// <summary>
        /// The loop stops at the first item whose state cannot be set, and nothing is saved. States
        /// already set on earlier items stay tracked by the context, so a later SaveChanges on the
        /// same context would still write them. An empty list goes straight to Save, which returns
        /// true only if other changes were already pending. This method takes a List, while the
        /// delete and update variants take arrays.
        /// </summary>
        public static bool EntryAddAll(this DbContext db, List<object> entryArray, Action<EntityExtensionException> errorAction = null)
        {
            foreach (var item in entryArray)
            {
                if (!ChangeState(db, item, EntityState.Added, errorAction))
                    return false;
            }
            return Save(db, errorAction);

        }
        /// <summary>
        /// Works like EntryAddAll: it stops at the first failed state change, and the states
        /// already set on earlier items remain pending on the context.
        /// </summary>
        public static bool EntryDeleteAll(this DbContext db, object[] entryArray, Action<EntityExtensionException> errorAction = null)
        {
            foreach (var item in entryArray)
            {
                if (!ChangeState(db, item, EntityState.Deleted, errorAction))
                    return false;
            }
            return Save(db, errorAction);

        }
        public static bool EntryUpdateAll(this DbContext db, object[] entryArray, Action<EntityExtensionException> errorAction = null)
        {
            foreach (var item in entryArray)
            {
                if (!ChangeState(db, item, EntityState.Modified, errorAction))
                    return false;
            }
            return Save(db, errorAction);

        }
        #endregion
        /// <summary>
        /// ToList runs the query, so database errors surface inside the try. A handled error
        /// returns null, while a table with no rows returns an empty list.
        /// </summary>
        public static List<TEntity> GetAll<TEntity>(this DbContext db, Action<EntityExtensionException> errorAction = null) where TEntity : class
        {
            try
            {
                return db.Set<TEntity>().ToList();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }

        }
        /// <summary>
        /// The projection is an expression, so it becomes part of the database query instead of
        /// running on each loaded entity.
        /// </summary>
        public static List<TResult> GetAllSurrogate<TEntity, TResult>(this DbContext db, Expression<Func<TEntity, TResult>> selectExpression, Action<EntityExtensionException> errorAction = null) where TEntity : class
        {
            try
            {
                return db.Set<TEntity>().Select(selectExpression).ToList<TResult>();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }
        }

        /// <summary>
        /// The result is a List&lt;object&gt; returned as Object, so the caller must cast it before
        /// reading the rows.
        /// </summary>
        public static Object GetAllAnonymousType<TEntity>(this DbContext db, Expression<Func<TEntity, object>> selectExpression, Action<EntityExtensionException> errorAction = null) where TEntity : class
        {

            try
            {
                return db.Set<TEntity>().Select(selectExpression).ToList<Object>();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }

        }
        /// <summary>
        /// Only rows matching whereExpression are loaded. As in GetAll, null means a handled error
        /// and an empty list means no match.
        /// </summary>
        public static List<T> GetSearch<T>(this DbContext db, Expression<Func<T, bool>> whereExpression, Action<EntityExtensionException> errorAction = null) where T : class
        {
            try
            {
                return db.Set<T>().Where(whereExpression).ToList<T>();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }
        }
        /// <summary>
        /// The filter is applied before the projection, so whereExpression sees the full entity
        /// even when selectExpression returns only some of its fields.
        /// </summary>
        public static List<TResult> GetSearch<TEntity, TResult>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TResult>> selectExpression, Action<EntityExtensionException> errorAction = null) where TEntity : class
        {
            try
            {
                return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).ToList<TResult>();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }
        }
        public static Object GetSearchAnonymousType<TEntity>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> selectExpression, Action<EntityExtensionException> errorAction = null) where TEntity : class
        {

            try
            {
                return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).ToList<Object>();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }

        }
        /// <summary>
        /// FirstOrDefault returns null when nothing matches. Exceptions are not wrapped here, and
        /// no errorAction is accepted.
        /// </summary>
        public static TEntity GetFirst<TEntity>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).FirstOrDefault<TEntity>();

        }
        public static TResult GetFirst<TEntity, TResult>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TResult>> selectExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).FirstOrDefault<TResult>();
        }
        public static Object GetFirstAnonymousType<TEntity>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> selectExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).FirstOrDefault<Object>();
        }
        
        /// <summary>
        /// SingleOrDefault returns null when nothing matches and throws when more than one row
        /// matches.
        /// </summary>
        public static TEntity GetSingle<TEntity>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).SingleOrDefault<TEntity>();
        }
        /// <summary>
        /// Unlike the single-argument GetSingle, this uses Single, so it throws when there is no
        /// match as well as when there are several.
        /// </summary>
        public static TResult GetSingle<TEntity, TResult>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TResult>> selectExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).Single<TResult>();
        }
        /// <summary>
        /// Also uses Single, so it throws on zero or multiple matches, and it returns the projected
        /// value typed as Object.
        /// </summary>
        public static Object GetSingle<TEntity>(this DbContext db, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> selectExpression) where TEntity : class
        {
            return db.Set<TEntity>().Where(whereExpression).Select(selectExpression).Single<Object>();
        }

        /// <summary>
        /// The query runs when ToList is called, using whichever context built the IQueryable.
        /// Errors are wrapped like the other query helpers, with null returned when errorAction
        /// handles them.
        /// </summary>
        public static List<TResult> GetQueryList<TResult>(this DbContext db, IQueryable<TResult> query, Action<EntityExtensionException> errorAction = null)
        {
            try
            {
                return query.ToList();
            }
            catch (Exception exp)
            {
                EntityExtensionException exception = new EntityExtensionException(exp.Message, exp.InnerException);
                if (errorAction != null)
                {
                    errorAction.Invoke(exception);
                    return null;
                }

                throw exception;
            }
        }
    }
}
