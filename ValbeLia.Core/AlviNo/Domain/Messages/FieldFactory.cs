/*
 * Builds a message's fields and records them in creation order, which is both the encoding and the
 * decoding order. A message must therefore create its fields in the order they appear in its text.
 * Each Create overload picks an encoder (given, built from a width and range, or looked up by
 * type) and an optional check. Add then constructs the Field and appends it, and Encode and Decode
 * walk that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Framework.Constraints;
using ValbeLia.AlviNo.Domain.Messages.Encoders;

namespace ValbeLia.AlviNo.Domain.Messages
{
    /// <summary>
    /// Creates the fields of a message and keeps them in the order they were created: Encode
    /// writes them and Decode reads them in that order. A field created without an encoder gets
    /// the encoder factory's encoder for its type.
    /// </summary>
    public class FieldFactory
    {
        private readonly IEncoderFactory encoderFactory;
        private readonly List<IEncodable> fields = new List<IEncodable>();

        public FieldFactory(IEncoderFactory encoderFactory)
        {
            this.encoderFactory = encoderFactory;
        }

        public void Create<T>(out Field<T> field, IEncoder<T> encoder = null, IConstraint<T> constraint = null, T defaultValue = default(T))
        {
            // A constraint becomes the field's check through its IsSatisfiedBy method. When no
            // encoder is given, LookUpEncoder supplies the one for the type.
            field = Add(encoder ?? LookUpEncoder<T>(), constraint == null ? null : (Func<T, bool>)constraint.IsSatisfiedBy, defaultValue);
        }

        public void Create<T>(ref Field<T> field, OneCharEncoder<T> encoder, IConstraint<T> constraint, T defaultValue)
        {
            Create(out field, encoder, constraint, defaultValue);
        }

        /// <summary>
        /// A mandatory field refuses null.
        /// </summary>
        public void Create<T>(out Field<T> field, bool isMandatory, T defaultValue)
        {
            // For a non-nullable value type, value != null always holds, so isMandatory restricts
            // only reference and nullable types.
            field = Add(LookUpEncoder<T>(), isMandatory ? value => value != null : (Func<T, bool>)null, defaultValue);
        }

        public void Create(out Field<int> field, int numberOfCharacters, int minimum, int maximum, int defaultValue = 0)
        {
            // The range check applies only when Value is set. The default and any decoded value
            // are not checked, so a blank field decodes to int.MinValue.
            field = Add(new IntEncoder(numberOfCharacters), value => minimum <= value && value <= maximum, defaultValue);
        }

        public void Create(out Field<string> field, int numberOfCharacters, string defaultValue)
        {
            field = Add(new StringEncoder(numberOfCharacters), null, defaultValue);
        }

        public void Create(ref Field<string> field, int numberOfCharacters, string value, IConstraint<string> constraint)
        {
            // Unlike the out overload, this one takes IsSatisfiedBy directly, so the constraint
            // must not be null.
            field = Add(new StringEncoder(numberOfCharacters), constraint.IsSatisfiedBy, value);
        }

        public void Create(ref Field<double> field, int numberOfCharacters, double minimum, double maximum, double resolution)
        {
            // The default value is 0 whatever the range.
            field = Add(new DoubleEncoder(numberOfCharacters, resolution), value => minimum <= value && value <= maximum, 0);
        }

        public void Encode(TextWriter textWriter)
        {
            foreach (var field in fields)
            {
                field.Encode(textWriter);
            }
        }

        public void Decode(TextReader textReader)
        {
            // The cast holds because Add stores only Field<T> instances, which are decodable.
            foreach (IDecodable field in fields)
            {
                field.Decode(textReader);
            }
        }

        private Field<T> Add<T>(IEncoder<T> encoder, Func<T, bool> isAllowed, T defaultValue)
        {
            var field = new Field<T>(encoder, isAllowed, defaultValue);
            fields.Add(field);
            return field;
        }

        private IEncoder<T> LookUpEncoder<T>()
        {
            // When the factory has no encoder for the type, CharEncoder.Instance is tried, and the
            // as-cast is non-null only when T is char. Any other type without an encoder throws.
            var encoder = encoderFactory.CreateEncoder<T>() ?? CharEncoder.Instance as IEncoder<T>;
            if (encoder == null)
            {
                throw new InvalidOperationException("There is no encoder for " + typeof(T).Name + ".");
            }
            return encoder;
        }
    }
}
