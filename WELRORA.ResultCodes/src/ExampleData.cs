/*
 * Builds a fixed, in-memory catalogue of result-code groups for sample use. The groups run from a
 * "None" placeholder through ten numbered test types. Each numbered group from 2 to 10 carries an
 * ordered list of result codes. Every code pairs a description with a fail classification and a
 * flag for whether a percentage is attached. Nothing is read from outside, so the output depends
 * only on the literals written here.
 */
namespace WELRORA.ResultCodes
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
   
    /// <summary>
    /// Holds sample data only and keeps no state; its one method builds fresh objects each time it
    /// runs.
    /// </summary>
    public class ExampleData
    {
        /// <summary>
        /// Returns 11 groups in ascending order of their index literals, with the None placeholder
        /// first. Each call allocates new group and code instances, so a caller can edit or rebind
        /// the result without affecting later calls. Within each group, IndexResultCode is written
        /// to equal the code's position in its collection, starting at 0 with no gaps. For example,
        /// group 2's code at position 4 has IndexResultCode 4 ("Ball Bond Failure"). Code that
        /// looks codes up by position therefore gets the same answer as a search on
        /// IndexResultCode.
        /// </summary>
        public static List<ResultCodeGroup> GenerateSampleResultCodeGroup()
        {
            // The list is returned to the caller as is; there is no sorting or de-duplication
            // later, so the order in which groups are added here is the order callers see.
            List<ResultCodeGroup> data = new List<ResultCodeGroup>();
        
            // Uses the class's named constant instead of a literal for the placeholder group. Its
            // ResultCodes is never assigned here, so it holds whatever ResultCodeGroup sets by
            // default.
            data.Add(new ResultCodeGroup() { IndexResultCodeGroup = ResultCodeGroup.IndexResultCodeGroupNone, Description = "None" });

            // A numbered group that, like the placeholder, gets no ResultCodes assignment. Code
            // reading its codes sees the class default rather than a populated list.
            data.Add(new ResultCodeGroup() { IndexResultCodeGroup = 1, Description = "No Grading" });

            // Nine codes, 0 to 8. Only codes 4 to 7 (the bond-failure and metal-lift outcomes) are
            // Failed. Code numbers mean different things in different groups: code 3 is "Wedge
            // Break" here but "Ball Bond Failure" in group 3. A lookup must therefore key on both
            // the group index and the code index.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 2,
                Description = "Wire Pull",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Wire Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Neck Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Wedge Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Ball Bond Failure", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Ball Metal Lift", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Wedge Bond Failure", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Wedge Metal Lift", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 8, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
                }
            });

            // Seven codes, 0 to 6. Codes 3, 4 and 5 are Failed, including "Tool Error". "Other"
            // sits at 6 here rather than 8 as in group 2, so the code count varies by group.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 3,
                Description = "Wire Tweezer Pull",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Wire Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Neck Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Ball Bond Failure", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Ball Metal Lift", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Tool Error", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
               }
            });

            // Eight codes, 0 to 7, with only codes 4 and 5 Failed. Code 6, "Bonding Surface Lift",
            // is set to None even though it sits between failing codes and "Other". The fail state
            // comes from each code's own FailCode, not from its position.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 4,
                Description = "Wire Shear",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Bond Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Bond Shear", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Cratering", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Bonding Surface Contact", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Shearing Skip", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Bonding Surface Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
                }
            });
            
            // Nine codes, 0 to 8. Only code 7, "Tool Error", is Failed; all the break and lift
            // outcomes here are None.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 5, 
                Description = "Ball Pull",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Ball Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Ball Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Pad Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Pad Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Pad Substrate Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Pad Lift Substrate Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Tool Error", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 8, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
               }
            });

            // Nine codes, 0 to 8, with codes 5, 6 and 7 Failed. Code 1 reuses the group's own
            // description, "Ball Shear", as a result code. Group description and code description
            // are independent fields.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 6,
                Description = "Ball Shear",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Ball Shear", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Pad Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Ball Lift", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Intermetallic Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Shear above Ball Centerline", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Interference Setup Error", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Toolerror", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 8, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
                }
            });

            // Eight codes, 0 to 7, with codes 5 and 6 Failed. The four fracture outcomes, codes 1
            // to 4, are None.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 7,
                Description = "Die Pull",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Solder Pull Fracture", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Substrate Fracture", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Intermetallic Fracture", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Die Fracture", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Bond Failure", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Tool Failure", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
                }
            });

            // Eight codes, 0 to 7. Codes 5 and 6 are Failed, the same positions as in group 7. The
            // descriptions at those positions differ between the two groups.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 8,
                Description = "Die Shear",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No Grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Die Shear", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Die Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Intermetallic Break", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Cratering", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Interference Setup Error", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Tool Error", FailCode = ENFailCodes.Failed, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 7, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false },
                }
            });

            // This is the only group whose codes set UsePercentage to true. Of its eight codes, 1
            // to 6 take a percentage, while 0 ("No grading") and 7 ("Other") do not. Codes 4, 5
            // and 6 are Failed, so in this group a failing code can also carry a percentage. The
            // descriptions of codes 0 and 7 use lower-case "grading", unlike earlier groups.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 9,
                Description = "Total Ball Shear",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Full covering solder", FailCode = ENFailCodes.None, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 2, Description = "Void but no exposed copper", FailCode = ENFailCodes.None, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 3, Description = "Thin remaining solder (IMC)", FailCode = ENFailCodes.None, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 4, Description = "Edge exposed copper", FailCode = ENFailCodes.Failed, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 5, Description = "Void and exposed copper", FailCode = ENFailCodes.Failed, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 6, Description = "Remaining IMC only", FailCode = ENFailCodes.Failed, UsePercentage = true },
                    new ResultCode() { IndexResultCode = 7, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false }
                }
            });
            
            // Seven codes, 0 to 6, and none is Failed. Every code in this group is graded None
            // regardless of the fracture location it describes.
            data.Add(new ResultCodeGroup()
            {
                IndexResultCodeGroup = 10,
                Description = "Impact",
                ResultCodes = new ObservableCollection<ResultCode>
                {
                    new ResultCode() { IndexResultCode = 0, Description = "No grading", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 1, Description = "Through solder (ductile)", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 2, Description = "Interface solder and intermetallic layer", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 3, Description = "Through intermetallic layer (brittle)", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 4, Description = "Interface intermetallic layer and metalPad (brittle)", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 5, Description = "Laminate under pad (brittle)", FailCode = ENFailCodes.None, UsePercentage = false },
                    new ResultCode() { IndexResultCode = 6, Description = "Other", FailCode = ENFailCodes.None, UsePercentage = false }
                }
            });

            // Across every populated group, code 0 is a "No grading" entry with FailCode None and
            // UsePercentage false. The final code is always "Other" with the same settings.
            return data;
        }
    }
}
