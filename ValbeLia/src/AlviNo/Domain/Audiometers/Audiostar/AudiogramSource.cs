/*
 * Base for audiogram sources: it holds the most recent session and an enabled flag as
 * change-notifying properties, and leaves refreshing and reading the current session to derived
 * classes. The constructor builds both properties through a property factory tied to the change
 * event. Setting either one from a derived class therefore notifies listeners under the matching
 * public name field.
 */
using System;
using System.Linq.Expressions;
using System.Xml.Linq;
using ValbeLia.IxtadorCore.Domain.ModelProperties;
using ValbeLia.IxtadorCore.Framework.Property;
using ValbeLia.IxtadorCore.Util;

namespace ValbeLia.AlviNo.Domain.Audiometers.Audiostar
{
    public abstract class AudiogramSource : NotifyPropertyChanged, IAudiogramSource
    {
        /// <summary>
        /// Computed once from lambda expressions, so listeners can match change events against
        /// these fields instead of literal strings.
        /// </summary>
        public static readonly string MostRecentSessionPropertyName = GetPropertyName(x => x.MostRecentSession);
        public static readonly string IsEnabledPropertyName = GetPropertyName(x => x.IsEnabled);

        private readonly Property<XElement> mostRecentSessionProperty;
        private readonly Property<bool> isEnabledProperty;

        protected AudiogramSource()
        {
            var factory = new PropertyFactory<AudiogramSource>(OnPropertyChangedEvent);
            factory.CreateProperty(MostRecentSessionPropertyName, out mostRecentSessionProperty);
            // IsEnabled starts false; MostRecentSession is given no initial value here.
            factory.CreateProperty(IsEnabledPropertyName, out isEnabledProperty, false);
        }

        public XElement MostRecentSession
        {
            get { return mostRecentSessionProperty.Value; }
            protected set { mostRecentSessionProperty.Value = value; }
        }


        public bool IsEnabled
        {
            get { return isEnabledProperty.Value; }
            protected set { isEnabledProperty.Value = value; }
        }

        public ShortText SerialNumber { get; protected set; }
        public ShortText InstrumentType { get; protected set; }
        public Version InstrumentFirmwareVersion { get; protected set; }

        public abstract void RefreshMostRecentSession();
        public abstract string GetCurrentXmlSession();

        private static string GetPropertyName(Expression<Func<AudiogramSource, object>> propertyExpression)
        {
            return TypeUtil.GetPropertyName(propertyExpression);
        }
    }
}
