/*
 * Reads and writes a text record that holds two ear test batteries after the base message header,
 * left ear first and then right. Each battery writes four sections in a fixed order: pure tone,
 * speech, SISI and alternate. Decode reads them back in that same order, so the Encode and Decode
 * sequences must always change together. Every object with fields creates them through its own
 * Ixtador61OutputFieldFactory and hands encoding and decoding to that factory. The sections keyed
 * by frequency hold one value object per frequency, created up front and walked in the order of
 * static frequency arrays.
 */
namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using ValbeLia.IxtadorAudiometry.Domain;
	using ValbeLia.IxtadorAudiometry.Domain.Model;
	using ValbeLia.IxtadorCore.Domain.Communication;
	using ValbeLia.IxtadorCore.Domain.Model;
	using ValbeLia.IxtadorCore.Framework;
	using ValbeLia.IxtadorCore.Framework.Constraints;
	using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders;
	using ValbeLia.AlviNo.Domain.Messages;
	using ValbeLia.AlviNo.Domain.Messages.Encoders;
	using ValbeLia.AlviNo.Domain.Messages.Output;

	public class TestBatteryDataMessage : Message
	{
		/// <summary>
		/// The record type number handed to the base class; the reading constructor rejects a
		/// record that carries any other type.
		/// </summary>
		private const Int32 RecordTypeValue = 6;

		/// <summary>
		/// Both batteries are created with the message and never replaced, so callers fill them in
		/// place through the properties.
		/// </summary>
		private readonly TestBattery leftEarTestBattery = new TestBattery();
		private readonly TestBattery rightEarTestBattery = new TestBattery();

		public TestBatteryDataMessage()
			: base(RecordTypeValue)
		{
		}

		/// <summary>
		/// Reads a record in the layout Encode writes.
		/// </summary>
		public TestBatteryDataMessage(TextReader textReader)
			: base(textReader)
		{
			// This runs after the base constructor has taken the header from the reader, so a
			// record of another type throws before any battery data is read.
			if (RecordTypeValue != RecordType)
			{
				throw new IncompatibleStreamContentException();
			}
			// Left is decoded before right because Encode writes them in that order.
			this.leftEarTestBattery.Decode(textReader);
			this.rightEarTestBattery.Decode(textReader);
		}

		public TestBattery LeftEarTestBattery { get { return leftEarTestBattery; } }

		public TestBattery RightEarTestBattery { get { return rightEarTestBattery; } }

		public override void Encode(TextWriter textWriter)
		{
			// The header goes out first, which is what the reading constructor expects to find at
			// the start of the stream.
			base.Encode(textWriter);

			this.leftEarTestBattery.Encode(textWriter);
			this.rightEarTestBattery.Encode(textWriter);
		}

		/// <summary>
		/// One ear's results, made of four sections that always exist and that are encoded and
		/// decoded in place.
		/// </summary>
		public class TestBattery : IEncodable
		{
			private readonly PureToneTest pureToneTest = new PureToneTest();
			private readonly SpeechTest speechTest = new SpeechTest();
			private readonly LowAndHighFrequencyMeasurements<SisiData> sisiTest = new LowAndHighFrequencyMeasurements<SisiData>();
			private readonly LowAndHighFrequencyMeasurements<AlternateData> alternateTest = new LowAndHighFrequencyMeasurements<AlternateData>();

			public PureToneTest PureToneTestPart
			{
				get { return this.pureToneTest; }
			}

			public SpeechTest SpeechTestPart
			{
				get { return this.speechTest; }
			}

			public LowAndHighFrequencyMeasurements<SisiData> SisiTestPart
			{
				get { return this.sisiTest; }
			}

			public LowAndHighFrequencyMeasurements<AlternateData> AlternateTestPart
			{
				get { return this.alternateTest; }
			}

			/// <summary>
			/// Pure tone, speech, SISI, alternate: Decode uses this same order, so a change here
			/// needs the same change there.
			/// </summary>
			public void Encode(TextWriter textWriter)
			{
				this.pureToneTest.Encode(textWriter);
				this.speechTest.Encode(textWriter);
				this.sisiTest.Encode(textWriter);
				this.alternateTest.Encode(textWriter);
			}

			public void Decode(TextReader textReader)
			{
				this.pureToneTest.Decode(textReader);
				this.speechTest.Decode(textReader);
				this.sisiTest.Decode(textReader);
				this.alternateTest.Decode(textReader);
			}

			/// <summary>
			/// Five measurements for one frequency. Both masking fields use a
			/// PureToneMaskingEncoder bound to the matching test-ear value.
			/// </summary>
			public class PureToneData : IEncodable, IDecodable
			{
				private readonly Field<Measurement> airConductionTestEarField;
				private readonly Field<Measurement> airConductionMaskingEarField;
				private readonly Field<Measurement> boneConductionTestEarField;
				private readonly Field<Measurement> boneConductionMaskingEarField;
				private readonly Field<Measurement> soundFieldField;
				private readonly Ixtador61OutputFieldFactory fieldFactory = new Ixtador61OutputFieldFactory();

				public PureToneData()
				{
					this.fieldFactory.Create(out this.airConductionTestEarField);
					// The lambda reads the property each time it is called, not at construction,
					// so it sees whatever the air-conduction test-ear field holds at encode or
					// decode time.
					this.fieldFactory.Create(out this.airConductionMaskingEarField, new PureToneMaskingEncoder(() => this.AirConductionTestEar));
					this.fieldFactory.Create(out this.boneConductionTestEarField);
					this.fieldFactory.Create(out this.boneConductionMaskingEarField, new PureToneMaskingEncoder(() => this.BoneConductionTestEar));
					fieldFactory.Create(out this.soundFieldField);
				}

				public Measurement AirConductionTestEar
				{
					get
					{
						return this.airConductionTestEarField.Value;
					}
					set
					{
						this.airConductionTestEarField.Value = value;
					}
				}

				public Measurement AirConductionMaskingEar
				{
					get
					{
						return this.airConductionMaskingEarField.Value;
					}
					set
					{
						this.airConductionMaskingEarField.Value = value;
					}
				}

				public Measurement BoneConductionTestEar
				{
					get
					{
						return this.boneConductionTestEarField.Value;
					}
					set
					{
						this.boneConductionTestEarField.Value = value;
					}
				}

				public Measurement BoneConductionMaskingEar
				{
					get
					{
						return this.boneConductionMaskingEarField.Value;
					}
					set
					{
						this.boneConductionMaskingEarField.Value = value;
					}
				}

				public Measurement SoundField
				{
					get
					{
						return this.soundFieldField.Value;
					}
					set
					{
						this.soundFieldField.Value = value;
					}
				}

				public void Encode(TextWriter textWriter)
				{
					this.fieldFactory.Encode(textWriter);
				}

				public void Decode(TextReader textReader)
				{
					this.fieldFactory.Decode(textReader);
				}
			}

			/// <summary>
			/// Picks MeasurementEncoder.MaskingInstance when the paired test-ear measurement is
			/// non-null and MeasurementEncoder.Instance when it is null. For example, with no
			/// air-conduction test-ear value the masking field is written by Instance and uses
			/// Instance's character count.
			/// </summary>
			public class PureToneMaskingEncoder : IEncoder<Measurement>
			{
				private readonly Func<Measurement> associatedMeasurement;

				public PureToneMaskingEncoder(Func<Measurement> associatedMeasurement)
				{
					this.associatedMeasurement = associatedMeasurement;
				}

				public Int32 NumberOfCharacters
				{
					get
					{
						// The width must agree with the encoder that Encode and Decode choose, so
						// all three members make the same null test.
						return this.associatedMeasurement() != null ? MeasurementEncoder.MaskingInstance.NumberOfCharacters : MeasurementEncoder.Instance.NumberOfCharacters;
					}
				}

				public void Encode(TextWriter textWriter, Measurement value)
				{
					if (this.associatedMeasurement() == null)
					{
						MeasurementEncoder.Instance.Encode(textWriter, value);
					}
					else
					{
						MeasurementEncoder.MaskingInstance.Encode(textWriter, value);
					}
				}

				/// <summary>
				/// The choice depends on what the paired field holds right now, so the paired
				/// test-ear value has to be decoded before this field for the width to match the
				/// written record.
				/// </summary>
				public Measurement Decode(TextReader textReader)
				{
					return this.associatedMeasurement() != null
						       ? MeasurementEncoder.MaskingInstance.Decode(textReader)
						       : MeasurementEncoder.Instance.Decode(textReader);
				}
			}

			/// <summary>
			/// A fixed slot for each of 12 low and 9 high frequencies, so every encoded section has
			/// 21 entries. 8000 Hz appears in both lists and gets two separate values, one in each
			/// dictionary.
			/// </summary>
			public class LowAndHighFrequencyMeasurements<TValue>
				where TValue : IEncodable, IDecodable, new()
			{
				private static readonly Hertz[] LowFrequencies
					= new[]
						  {
							  FrequencyUtil.F125,
							  FrequencyUtil.F250,
							  FrequencyUtil.F500,
							  FrequencyUtil.F750,
							  FrequencyUtil.F1000,
							  FrequencyUtil.F1500,
							  FrequencyUtil.F2000,
							  FrequencyUtil.F3000,
							  FrequencyUtil.F4000,
							  FrequencyUtil.F6000,
							  FrequencyUtil.F8000,
							  FrequencyUtil.F12000,
						  };

				private static readonly Hertz[] HighFrequencies
					= new[]
						  {
							  FrequencyUtil.F8000,
							  FrequencyUtil.F9000,
							  FrequencyUtil.F10000,
							  FrequencyUtil.F11200,
							  FrequencyUtil.F12500,
							  FrequencyUtil.F14000,
							  FrequencyUtil.F16000,
							  FrequencyUtil.F18000,
							  FrequencyUtil.F20000,
						  };

				private readonly Dictionary<Hertz, TValue> lowFrequencyMeasurements;
				private readonly Dictionary<Hertz, TValue> highFrequencyMeasurements;

				public LowAndHighFrequencyMeasurements()
				{
					// Each listed frequency gets a new TValue here, so the indexers in Encode and
					// Decode never miss a key. A frequency listed twice in one array would make
					// Add throw.
					this.lowFrequencyMeasurements = new Dictionary<Hertz, TValue>();
					foreach (Hertz frequency in LowFrequencies)
					{
						this.lowFrequencyMeasurements.Add(frequency, new TValue());
					}

					this.highFrequencyMeasurements = new Dictionary<Hertz, TValue>();
					foreach (Hertz frequency in HighFrequencies)
					{
						this.highFrequencyMeasurements.Add(frequency, new TValue());
					}
				}

				public TValue LowFrequencyMeasurement(Hertz frequency)
				{
					// A null frequency, or one missing from the low list, gives default(TValue).
					TValue measurement;
					return frequency != null && this.lowFrequencyMeasurements.TryGetValue(frequency, out measurement) ? measurement : default(TValue);
				}

				public TValue HighFrequencyMeasurement(Hertz frequency)
				{
					// Only the nine high frequencies have a slot here. Any other frequency gives
					// default(TValue).
					TValue measurement;
					return frequency != null && this.highFrequencyMeasurements.TryGetValue(frequency, out measurement) ? measurement : default(TValue);
				}

				public virtual void Encode(TextWriter textWriter)
				{
					// The order comes from the arrays and not from the dictionaries: low
					// frequencies from 125 up to 12000, then high frequencies from 8000 up to
					// 20000.
					foreach (Hertz frequency in LowFrequencies)
					{
						this.lowFrequencyMeasurements[frequency].Encode(textWriter);
					}

					foreach (Hertz frequency in HighFrequencies)
					{
						this.highFrequencyMeasurements[frequency].Encode(textWriter);
					}
				}

				public virtual void Decode(TextReader textReader)
				{
					// Values are decoded into the existing objects in place, so references that
					// callers got earlier stay valid.
					foreach (Hertz frequency in LowFrequencies)
					{
						this.lowFrequencyMeasurements[frequency].Decode(textReader);
					}

					foreach (Hertz frequency in HighFrequencies)
					{
						this.highFrequencyMeasurements[frequency].Decode(textReader);
					}
				}
			}

			/// <summary>
			/// Adds a bone vibrator field that is written after all 21 frequency entries.
			/// </summary>
			public class PureToneTest : LowAndHighFrequencyMeasurements<PureToneData>
			{
				private static readonly BoneVibrator DefaultBoneVibratorCalibrationValue = BoneVibrator.Forehead;

				private readonly Field<BoneVibrator> boneVibratorField;
				private readonly Ixtador61OutputFieldFactory fieldFactory = new Ixtador61OutputFieldFactory();

				public PureToneTest()
				{
					// A new test starts with Forehead as its bone vibrator value.
					this.fieldFactory.Create(out boneVibratorField, defaultValue: DefaultBoneVibratorCalibrationValue);
				}

				public BoneVibrator BoneVibratorCalibration
				{
					get { return this.boneVibratorField.Value; }
					set { this.boneVibratorField.Value = value; }
				}

				public override void Encode(TextWriter textWriter)
				{
					base.Encode(textWriter);

					// A null value is replaced with the default before writing. This changes the
					// stored field, so BoneVibratorCalibration reads Forehead after encoding.
					if (this.boneVibratorField.Value == null)
					{
						this.boneVibratorField.Value = DefaultBoneVibratorCalibrationValue;
					}

					this.fieldFactory.Encode(textWriter);
				}

				public override void Decode(TextReader textReader)
				{
					// The frequency entries come first and the bone vibrator field after them,
					// mirroring Encode.
					base.Decode(textReader);
					this.fieldFactory.Decode(textReader);
				}
			}

			/// <summary>
			/// Speech results for one ear: two thresholds, a masking type and two counts, written
			/// through the factory.
			/// </summary>
			public class SpeechTest
			{
				private readonly Field<Measurement> testEarThresholdField;
				private readonly Field<Measurement> maskingEarThresholdField;
				private readonly Field<Stimulus> maskingTypeField;
				private readonly Field<Int32> numberPresentedField;
				private readonly Field<Int32> numberCorrectField;
				private readonly Ixtador61OutputFieldFactory fieldFactory = new Ixtador61OutputFieldFactory();

				public SpeechTest()
				{
					this.fieldFactory.Create(out this.testEarThresholdField);
					this.fieldFactory.Create(out this.maskingEarThresholdField);
					// The masking type is written as a two-character code taken from
					// MaskingEncoder's table.
					this.fieldFactory.Create(out this.maskingTypeField, MaskingEncoder.Instance);
					this.fieldFactory.Create(out this.numberPresentedField, 2, 0, 99);
					this.fieldFactory.Create(out this.numberCorrectField, 2, 0, 99);
				}

				public Measurement TestEarThreshold
				{
					get { return this.testEarThresholdField.Value; }
					set { this.testEarThresholdField.Value = value; }
				}

				public Measurement MaskingEarThreshold
				{
					get { return this.maskingEarThresholdField.Value; }
					set { this.maskingEarThresholdField.Value = value; }
				}

				public Stimulus MaskingType
				{
					get { return this.maskingTypeField.Value; }
					set { this.maskingTypeField.Value = value; }
				}

				public Int32 NumberPresented
				{
					get { return this.numberPresentedField.Value; }
					set { this.numberPresentedField.Value = value; }
				}

				public Int32 NumberCorrect
				{
					get { return this.numberCorrectField.Value; }
					set { this.numberCorrectField.Value = value; }
				}

				internal void Encode(TextWriter textWriter)
				{
					this.fieldFactory.Encode(textWriter);
				}

				internal void Decode(TextReader textReader)
				{
					this.fieldFactory.Decode(textReader);
				}
			}

			/// <summary>
			/// SISI results for one frequency. The pulse height is restricted to the three decibel
			/// values in PulseHeightEncoder's table.
			/// </summary>
			public class SisiData : IEncodable, IDecodable
			{
				private class PulseHeightEncoder : FixedStringEncoder<Decibel>
				{
					public static readonly PulseHeightEncoder Instance = new PulseHeightEncoder();

					private PulseHeightEncoder()
						: base(2)
					{
						Add(" 0", new Decibel(5));
						Add(" 1", new Decibel(2));
						Add(" 2", new Decibel(1));
					}
				}

				/// <summary>
				/// The default and the constraint both come from the encoder's table, so a pulse
				/// height added to PulseHeightEncoder is also allowed by the constraint.
				/// </summary>
				private static readonly Decibel DefaultPulseHeightValue = PulseHeightEncoder.Instance.DomainValues.First();
				private static readonly IConstraint<Decibel> PulseHeightConstraint = new MustEqualOneOf<Decibel>(PulseHeightEncoder.Instance.DomainValues);

				private readonly Field<Measurement> testEarThresholdField;
				private readonly Field<Decibel> pulseHeightField;
				private readonly Field<Int32> numberPresentedField;
				private readonly Field<Int32> numberCorrectField;
				private readonly Ixtador61OutputFieldFactory fieldFactory;

				public SisiData()
				{
					this.fieldFactory = new Ixtador61OutputFieldFactory();
					this.fieldFactory.Create(out this.testEarThresholdField);

					// The pulse height field gets the encoder, the constraint and the default
					// together, which keeps its allowed values and its codes in step.
					this.fieldFactory.Create(out this.pulseHeightField, PulseHeightEncoder.Instance, PulseHeightConstraint, DefaultPulseHeightValue);
					this.fieldFactory.Create(out this.numberPresentedField, 2, 0, 99);
					this.fieldFactory.Create(out this.numberCorrectField, 2, 0, 99);
				}

				public Measurement TestEarThreshold
				{
					get { return this.testEarThresholdField.Value; }
					set { this.testEarThresholdField.Value = value; }
				}

				public Decibel PulseHeight
				{
					get { return this.pulseHeightField.Value; }
					set { this.pulseHeightField.Value = value; }
				}

				public Int32 NumberPresented
				{
					get { return this.numberPresentedField.Value; }
					set { this.numberPresentedField.Value = value; }
				}

				/// <summary>
				/// This property is backed by numberCorrectField.
				/// </summary>
				public Int32 NumberOfResponses
				{
					get { return this.numberCorrectField.Value; }
					set { this.numberCorrectField.Value = value; }
				}

				public void Encode(TextWriter textWriter)
				{
					fieldFactory.Encode(textWriter);
				}

				public void Decode(TextReader textReader)
				{
					this.fieldFactory.Decode(textReader);
				}
			}

			/// <summary>
			/// Test-ear and masking-ear thresholds for one frequency, read and written only through
			/// the factory.
			/// </summary>
			public class AlternateData : IEncodable, IDecodable
			{
				private readonly Field<Measurement> testEarThresholdField;
				private readonly Field<Measurement> maskingEarThresholdField;
				private readonly Ixtador61OutputFieldFactory fieldFactory = new Ixtador61OutputFieldFactory();

				public AlternateData()
				{
					this.fieldFactory.Create(out this.testEarThresholdField);
					this.fieldFactory.Create(out this.maskingEarThresholdField);
				}

				public void Encode(TextWriter textWriter)
				{
					this.fieldFactory.Encode(textWriter);
				}

				public void Decode(TextReader textReader)
				{
					this.fieldFactory.Decode(textReader);
				}
			}

			private class MaskingEncoder : FixedStringEncoder<Stimulus>
			{
				public static readonly MaskingEncoder Instance = new MaskingEncoder();

				private MaskingEncoder()
					: base(2)
				{
					// Code " 0" is paired with null, so a missing masking type has a code of its
					// own.
					Add(" 0", null);
					Add(" 1", Stimulus.WhiteNoise);
					Add(" 2", Stimulus.SpeechNoise);
					Add(" 3", Stimulus.ExtA);
					Add(" 4", Stimulus.ExtB);
				}
			}
		}
	}
}
