/*
 * Builds a patient list as XML and checks documents against a schema embedded in the assembly.
 * AddPatient collects patients, and Serialize writes each one as a Patient element with one child
 * per field in a fixed order. ValidatePatientList parses the document's text again against the
 * schema and returns, rather than throws, the exception for the first failure.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using ValbeLia.IxtadorCore.Domain.ModelEntities;

namespace ValbeLia.IxtadorCore.Xml
{
    /// <summary>
    /// A patient list in the XML form that PatientList.xsd describes.
    /// </summary>
    public class XmlPatientList
    {
        private readonly List<PatientDemographics> patients = new List<PatientDemographics>();

        public void AddPatient(PatientDemographics patient)
        {
            patients.Add(patient);
        }

        public XmlDocument Serialize()
        {
            var document = new XmlDocument();
            var list = document.AppendChild(document.CreateElement("PatientList"));
            foreach (var patient in patients)
            {
                var element = list.AppendChild(document.CreateElement("Patient"));
                Append(element, "EntityId", patient.EntityId.ToString());
                // The explicit ShortText conversion turns a null field into null, which Append
                // writes as an empty element, so every field except Gender is always present.
                Append(element, "Identifier", (string)patient.Identifier);
                Append(element, "FirstName", (string)patient.FirstName);
                Append(element, "LastName", (string)patient.LastName);
                Append(element, "MiddleName", (string)patient.MiddleName);
                if (patient.Gender != null)
                {
                    Append(element, "Gender", patient.Gender.Moniker);
                }
                // Only the date is written; the time of day is dropped.
                Append(element, "Birthdate", XmlConvert.ToString(patient.Birthdate, "yyyy-MM-dd"));
            }
            return document;
        }

        /// <summary>
        /// Null for a list that PatientList.xsd accepts, otherwise the exception describing its
        /// first fault.
        /// </summary>
        public static Exception ValidatePatientList(XmlDocument document)
        {
            try
            {
                var schemas = new XmlSchemaSet();
                using (var schema = typeof(XmlPatientList).Assembly.GetManifestResourceStream("ValbeLia.IxtadorCore.Xml.PatientList.xsd"))
                {
                    schemas.Add(null, XmlReader.Create(schema));
                }
                var validated = new XmlDocument { Schemas = schemas };
                // The text is loaded into a fresh document that carries the schemas. An empty
                // XmlDocument has no root element, so LoadXml throws an XmlException, and that
                // exception is returned.
                validated.LoadXml(document.OuterXml);
                // With no handler, Validate throws at the first schema fault, as an
                // XmlSchemaValidationException, which derives from XmlSchemaException.
                validated.Validate(null);
                return null;
            }
            catch (XmlException ex)
            {
                return ex;
            }
            catch (XmlSchemaException ex)
            {
                return ex;
            }
        }

        private static void Append(XmlNode parent, string name, string value)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = value ?? string.Empty;
        }
    }
}
