/*
 * Class-based enumerations and a patient record. Gender and AudiometerType create their values as
 * static fields, which register with Enumeration<T> in declaration order, so Male is Gender's
 * DefaultValue and Audiostar is AudiometerType's only value. PatientDemographics is a mutable
 * record of a patient's identity fields, which XmlPatientList.Serialize reads.
 */
using System;
using ValbeLia.IxtadorCore.Domain.ModelProperties;
using ValbeLia.IxtadorCore.Framework;

namespace ValbeLia.IxtadorCore.Domain.Model
{
    public sealed class Gender : Enumeration<Gender>
    {
        public static readonly Gender
            Male = new Gender("Male"),
            Female = new Gender("Female");

        private Gender(string moniker)
            : base(moniker)
        {
        }
    }
}

namespace ValbeLia.IxtadorAudiometry.Domain.Model
{
    public sealed class AudiometerType : Enumeration<AudiometerType>
    {
        public static readonly AudiometerType Audiostar = new AudiometerType("Audiostar");

        private AudiometerType(string moniker)
            : base(moniker)
        {
        }
    }
}

namespace ValbeLia.IxtadorCore.Domain.ModelEntities
{
    using ValbeLia.IxtadorCore.Domain.Model;

    public class PatientDemographics
    {
        public Guid EntityId { get; set; }
        public ShortText Identifier { get; set; }
        public ShortText FirstName { get; set; }
        public ShortText LastName { get; set; }
        public ShortText MiddleName { get; set; }
        public Gender Gender { get; set; }
        public DateTime Birthdate { get; set; }
    }
}
