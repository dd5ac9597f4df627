/*
 * Describes a work punch form as a name plus a list of fields. Each EvaluationField carries its
 * type code, input rules, initial and current value, and detail objects for number limits,
 * pick-one options, a grid and a file. A grid nests its own EvaluationField list, so fields can
 * appear inside grid rows. Grid values are held as rows of strings.
 */
using System.Collections.Generic;

namespace com.ralsarix.ralsarix
{
    public class WorkPunchForm
    {
        public string formName { get; set; }
        public List<EvaluationField> workPunchFields { get; set; }
    }

    public class EvaluationField
    {
        public int componentId { get; set; }
        public string fieldName { get; set; }
        public int fieldType { get; set; }         // PMSFieldType
        public bool required { get; set; }
        public bool textArea { get; set; }
        public string InitialValue { get; set; }
        public string RegEx { get; set; }
        public string readonlyQuery { get; set; }
        public bool readonlyField { get; set; }
        public string Value { get; set; }
        public NumberDetails numberDetails { get; set; }
        public PickoneDetails pickoneDetails { get; set; }
        public GridDetails gridDetails { get; set; }
        public FileDetails fileDetails { get; set; }
    }

    public class NumberDetails
    {
        public decimal? minimum { get; set; }
        public decimal? maximum { get; set; }
        /// <summary>
        /// The number of decimal places allowed for the number.
        /// </summary>
        public int decimals { get; set; }
    }

    public class PickoneDetails
    {
        public bool isRadio { get; set; }
        public List<EvaluationOption> options { get; set; }
    }

    public class GridDetails
    {
        /// <summary>
        /// Row limits for the grid, next to the sub-fields that make up each row.
        /// </summary>
        public int minRows { get; set; }
        public int maxRows { get; set; }
        public List<EvaluationField> gridFields { get; set; }
        /// <summary>
        /// Cell text held as one inner list per row.
        /// </summary>
        public List<List<string>> Values { get; set; }
    }

    public class FileDetails
    {
        public byte[] imageBytes { get; set; }
    }

    public class EvaluationOption
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }
}
