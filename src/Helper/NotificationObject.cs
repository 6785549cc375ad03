/*
 * Base class for objects that raise PropertyChanged for data binding. Subclasses name the property
 * either implicitly, through the caller's member name, or with a lambda such as () => Title.
 * ExtractPropertyName reads the name out of the lambda.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MiviTia.Helper
{
    /// <summary>
    /// INotifyPropertyChanged封装类,便于属性改变通知界面
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When this is called from a property setter with no argument, CallerMemberName passes in
        /// that property's name.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot null it.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// 属性改变通知事件
        /// </summary>
        /// <typeparam name="T">属性类型</typeparam>
        /// <param name="propertyExpression">属性</param>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            String propertyName = ExtractPropertyName(propertyExpression);
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// 提取属性名称
        /// </summary>
        /// <typeparam name="T">属性类型</typeparam>
        /// <param name="propertyExpression">属性</param>
        /// <returns>提取的属性名称</returns>
        public static String ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }


            // The lambda body must be a member access; for () => this.Title the member is Title,
            // and a method call such as () => GetTitle() is rejected.
            MemberExpression memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("propertyExpression");
            }

            PropertyInfo property = memberExpression.Member as PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("propertyExpression");
            }

            var getMethod = property.GetMethod;
            // Static properties are rejected, as are fields at the earlier check.
            if (getMethod.IsStatic)
            {
                throw new ArgumentException("propertyExpression");
            }

            return memberExpression.Member.Name;
        }
    }
}
