/*
 * Expands a build configuration into a matrix of build jobs, one for each combination of the
 * values listed for build cloud, image, environment group, stack, configuration, platform and test
 * group. CalculateMatrix first turns each multi-valued setting into a dimension holding its
 * values, a setter and a display formatter. CalculateMatrixInternal then walks those dimensions
 * depth-first and fills a shared column buffer. At the last dimension it deep-copies the master
 * configuration and applies every chosen value to the copy. Each job is then marked by the
 * allow-failures rules, dropped by the exclude rules, or merged with the first matching per-job
 * YAML configuration through SpecializeConfig.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landedex.Models;

namespace Landedex.Services.Builds
{
    /// <summary>
    /// Holds the master configuration, the dimensions found from it and any extra YAML
    /// configurations that can specialize individual jobs.
    /// </summary>
    public class BuildMatrix
    {
        /// <summary>
        /// Every job's configuration starts as a serialized copy of this object, so setters working
        /// on a job never touch it.
        /// </summary>
        private BuildConfigurationModel masterConfig;
        /// <summary>
        /// Filled by CalculateMatrix in a fixed order: build cloud, image, environment, stack,
        /// configuration, platform, tests. That order sets the order of each job's matrix columns
        /// and which dimension varies slowest.
        /// </summary>
        private IList<BuildMatrixDimension> dimensions;
        /// <summary>
        /// Stays null when the single-argument constructor is used. Specialization then never runs.
        /// </summary>
        private IList<BuildConfigurationModel> yamlConfigs;

        public BuildMatrix(BuildConfigurationModel masterConfig)
        {
            this.masterConfig = masterConfig;

            this.dimensions = new List<BuildMatrixDimension>();
        }

        /// <summary>
        /// Chains to the first constructor so the dimension list exists before the YAML
        /// configurations are stored.
        /// </summary>
        public BuildMatrix(BuildConfigurationModel masterConfig, IList<BuildConfigurationModel> yamlConfigs) : this(masterConfig)
        {
            this.yamlConfigs = yamlConfigs;
        }

        /// <summary>
        /// Returns one job per combination of dimension values after exclusions are removed. For
        /// example, two images and three configurations with nothing else multi-valued give six
        /// jobs.
        /// </summary>
        public IList<BuildJobModel> CalculateMatrix()
        {
            // append build cloud
            if (masterConfig.BuildCloud.Count > 1)
            {
                // A plain list setting becomes a dimension only when it has two or more values. A
                // single value already sits in the copied configuration and needs no column.
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Build cloud",
                    Values = masterConfig.BuildCloud.Select(o => (object)o).ToList(),
                    SetValue = SetBuildCloud,
                    GetDisplayValue = GetStringValue
                });
            }

            // append operating systems
            if (masterConfig.OperatingSystem.Count > 1)
            {
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Image",
                    Values = masterConfig.OperatingSystem.Select(o => (object)o).ToList(),
                    SetValue = SetOperatingSystem,
                    GetDisplayValue = GetStringValue
                });
            }

            // append environment variables
            if (masterConfig.EnvironmentVariablesMatrix.Count > 0)
            {
                // Environment groups come from a separate matrix list, so even one group forms a
                // dimension. Its setter has to move the group's variables into
                // EnvironmentVariables.
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Environment",
                    Values = masterConfig.EnvironmentVariablesMatrix.Select(o => (object)o).ToList(),
                    SetValue = SetEnvironmentVariables,
                    GetDisplayValue = GetEnvironmentVariablesValue
                });
            }

            // append stacks
            if (masterConfig.Stacks.Count > 1)
            {
                dimensions.Add(new BuildMatrixDimension
                               {
                                   Name = "Stack",
                                   Values = masterConfig.Stacks.Select(o => (object)o).ToList(),
                                   SetValue = SetStack,
                                   GetDisplayValue = GetStringValue
                               });
            }

            // append configuration
            if (masterConfig.Configuration.Count > 1)
            {
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Configuration",
                    Values = masterConfig.Configuration.Select(o => (object)o).ToList(),
                    SetValue = SetConfiguration,
                    GetDisplayValue = GetStringValue
                });
            }

            // append platform
            if (masterConfig.Platform.Count > 1)
            {
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Platform",
                    Values = masterConfig.Platform.Select(o => (object)o).ToList(),
                    SetValue = SetPlatform,
                    GetDisplayValue = GetStringValue
                });
            }

            // append test categories
            if (masterConfig.TestCategoriesMatrix.Count > 0)
            {
                // Like environment groups, one test group is enough to create a dimension, because
                // its categories must be copied into TestCategories.
                dimensions.Add(new BuildMatrixDimension
                {
                    Name = "Tests",
                    Values = masterConfig.TestCategoriesMatrix.Select(o => (object)o).ToList(),
                    SetValue = SetTestCategories,
                    GetDisplayValue = GetTestCategoriesValue
                });
            }

            // build jobs
            var jobs = new List<BuildJobModel>();
            // One slot per dimension. The recursion overwrites slot N for each value of dimension
            // N, so one buffer serves every combination.
            var columnsInternal = new BuildMatrixColumn[this.dimensions.Count];

            // With no dimensions, the single job reuses the master configuration object itself
            // with empty columns. Exclude, allow-failure and YAML specialization are not applied
            // on this path.
            if (columnsInternal.Length == 0)
            {
                jobs.Add(new BuildJobModel
                {
                    MatrixColumns = new List<BuildMatrixColumnModel>(),
                    Configuration = masterConfig
                });
            }
            else
            {
                // Enumerating the lazy recursion here materializes every job before the list is
                // returned.
                foreach (var item in CalculateMatrixInternal(0, columnsInternal))
                {
                    jobs.Add(item);
                }
            }

            return jobs;
        }

        /// <summary>
        /// Recursive cartesian product. Depth 0 loops over the first dimension's values and calls
        /// depth 1 for each, and so on. A job is produced only at the last depth. With images {A,B}
        /// and configurations {X,Y}, jobs come out as A/X, A/Y, B/X, B/Y.
        /// </summary>
        private IEnumerable<BuildJobModel> CalculateMatrixInternal(int depth, BuildMatrixColumn[] columns)
        {
            var dimension = this.dimensions[depth];

            for (int i = 0; i < dimension.Values.Count; i++)
            {
                // Replaces this depth's slot. Slots deeper than depth are rewritten by the nested
                // calls before they are read.
                columns[depth] = new BuildMatrixColumn { Name = dimension.Name, Value = dimension.Values[i], SetValue = dimension.SetValue, GetDisplayValue = dimension.GetDisplayValue };

                // next depth
                if (depth == dimensions.Count - 1)
                {
                    BuildJobModel job = new BuildJobModel();
                    job.MatrixColumns = new List<BuildMatrixColumnModel>();

                    // The JSON round trip gives each job its own object graph. The Clear calls in
                    // the setters then change only this job's lists.
                    var serializedMasterConfig = JsonUtility.Serialize(masterConfig, false);
                    job.Configuration = JsonUtility.Deserialize<BuildConfigurationModel>(serializedMasterConfig);

                    // Columns are copied into new models with their display text, so reusing the
                    // buffer for the next combination does not change this job.
                    foreach (var column in columns)
                    {
                        job.MatrixColumns.Add(new BuildMatrixColumnModel { Name = column.Name, Value = column.GetDisplayValue.Invoke(column.Value) });
                        column.SetValue(job.Configuration, column.Value);
                    }

                    if (masterConfig.MatrixAllowFailures != null)
                    {
                        // True when the job matches at least one allow-failure group.
                        job.AllowFailure = JobMatch(job, masterConfig.MatrixAllowFailures);
                    }

                    // Jobs matching any exclude group are never yielded. With no exclude list,
                    // every job passes.
                    if (masterConfig.MatrixExclude == null || !JobMatch(job, masterConfig.MatrixExclude))
                    {
                        // Specialization is considered only when more than one YAML configuration
                        // was supplied.
                        if (yamlConfigs != null && yamlConfigs.Count > 1)
                        {
                            foreach (var specialConfig in yamlConfigs)
                            {
                                // The first configuration whose MatrixOnly groups match the job is
                                // merged, and the search stops.
                                if (specialConfig.MatrixOnly.Any() && JobMatch(job, specialConfig.MatrixOnly))
                                {
                                    SpecializeConfig(job.Configuration, specialConfig);
                                    break;
                                }
                                // A configuration with MatrixExcept is merged when the job matches
                                // none of its groups. A configuration with both lists empty is
                                // skipped.
                                if (specialConfig.MatrixExcept.Any() && !JobMatch(job, specialConfig.MatrixExcept))
                                {
                                    SpecializeConfig(job.Configuration, specialConfig);
                                    break;
                                }
                            }
                        }
                        yield return job;
                    }
                }
                else
                {
                    foreach (var item in CalculateMatrixInternal(depth + 1, columns))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Merges specialConfig into the job's copy in two passes. Environment variables are merged
        /// by name, and then every mergeable property holding data replaces the base value.
        /// </summary>
        private void SpecializeConfig(BuildConfigurationModel baseConfig, BuildConfigurationModel specialConfig)
        {
            // variables
            foreach (var variable in specialConfig.EnvironmentVariables)
            {
                // Names are compared case-insensitively, so "PATH" in the special configuration
                // updates an existing "Path" entry instead of adding a second one.
                var old = baseConfig.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals(variable.Name, System.StringComparison.OrdinalIgnoreCase));
                if (old != null)
                {
                    // Changes the existing entry in the job's copy, keeping its position and name
                    // casing.
                    old.Value.Value = variable.Value.Value;
                    old.Value.IsEncrypted = variable.Value.IsEncrypted;
                }
                else
                {
                    baseConfig.EnvironmentVariables.Add(new SecurableVariable { Name = variable.Name, Value = new SecurableValue { Value = variable.Value.Value, IsEncrypted = variable.Value.IsEncrypted } });
                }
            }

            // others
            foreach (var property in baseConfig.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetCustomAttributes(typeof(NonMergeable), false).Any()))
            {
                // Only properties with both getter and setter that lack the NonMergeable attribute
                // are considered, found by reflection on the base configuration's type.
                var specialValue = property.GetValue(specialConfig, null);
                // Empty or default values do not override. For example, a special configuration
                // with an empty stack list or a false flag leaves the base value as it was.
                if (specialValue != null && ContainsData(specialValue))
                {
                    // Assigns the special configuration's own value, so reference-type properties
                    // in the job then share that object with specialConfig.
                    property.SetValue(baseConfig, specialValue, null);
                }
            }
        }

        /// <summary>
        /// Decides whether a value should override: non-blank strings, true booleans,
        /// SecurableValue with non-blank text, and anything whose Count getter returns an int above
        /// zero.
        /// </summary>
        private bool ContainsData(object value)
        {
            if (value is string)
            {
                return !string.IsNullOrWhiteSpace((string)value);
            }
            if (value is bool)
            {
                return (bool)value;
            }
            if (value is SecurableValue)
            {
                return !string.IsNullOrWhiteSpace(((SecurableValue)value).Value);
            }

            // Finds collections by a public Count property getter, found through reflection by its
            // accessor name.
            MethodInfo count = value.GetType().GetMethod("get_Count");
            if (count != null)
            {
                var countValue = count.Invoke(value, null);
                if (countValue is int)
                {
                    return (int)countValue > 0;
                }
            }
            // Numbers, dates, enums and other objects without Count are treated as empty and
            // therefore never merged.
            return false;
        }

        /// <summary>
        /// Returns true if any group matches, and a group matches only if all of its conditions
        /// match (OR of ANDs). An empty group list gives false, while a group with no variables
        /// matches every job.
        /// </summary>
        private bool JobMatch(BuildJobModel job, IList<MatrixVariablesGroup> conditionGroups)
        {
            bool match = false;

            foreach (var conditionGroup in conditionGroups)
            {
                // Assumes the group matches until one of its conditions fails.
                match = true;

                foreach (var condition in conditionGroup.Variables)
                {
                    // Reserved names are compared with exact case, and values are compared
                    // case-insensitively against the job's setting list. After the setters run,
                    // that list holds only the chosen value.
                    if (condition.Name == "build_cloud" && job.Configuration.BuildCloud.Any(cloud => cloud.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // "os" and "image" are both accepted for the operating system dimension.
                    if ((condition.Name == "os" || condition.Name == "image") && job.Configuration.OperatingSystem.Any(os => os.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (condition.Name == "configuration" && job.Configuration.Configuration.Any(v => v.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (condition.Name == "platform" && job.Configuration.Platform.Any(v => v.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (condition.Name == "stack" && job.Configuration.Stacks.Any(v => v.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (condition.Name == "test_category" && job.Configuration.TestCategories.Any(v => v.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Any condition not satisfied above, reserved name or not, is tried as an
                    // environment variable whose name and value both match case-insensitively.
                    if (job.Configuration.EnvironmentVariables.Any(v => v.Name.Equals(condition.Name, System.StringComparison.OrdinalIgnoreCase) && v.Value.Value.Equals(condition.Value.Value, System.StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // One failed condition fails the whole group, and the next group is tried.
                    match = false;
                    break;
                }

                if (match)
                    break;
            }

            return match;
        }

        /// <summary>
        /// Each StringValue setter clears the list before adding, so the job's configuration holds
        /// only the chosen value. JobMatch relies on this.
        /// </summary>
        private void SetBuildCloud(BuildConfigurationModel config, object value)
        {
            config.BuildCloud.Clear();
            config.BuildCloud.Add(value as StringValue);
        }

        private void SetOperatingSystem(BuildConfigurationModel config, object value)
        {
            config.OperatingSystem.Clear();
            config.OperatingSystem.Add(value as StringValue);
        }

        private void SetEnvironmentVariables(BuildConfigurationModel config, object value)
        {
            // Environment variables are a special case because they adhere to a different
            // scheme. Other settings are added as StringValue objects to a list. Environment
            // variables, on the other hand, are added as a list of strings. Retain the original
            // scheme so that we don't need to redesign the configuration model.
            config.EnvironmentVariablesMatrix.Clear();
            // Appends the group's variables to any plain variables already in the copy. Clearing
            // the matrix list leaves the job with exactly one environment group.
            foreach (var variable in (value as EnvironmentVariablesGroup).Variables)
            {
                config.EnvironmentVariables.Add(variable);
            }
        }

        private void SetStack(BuildConfigurationModel config, object value)
        {
            config.Stacks.Clear();
            config.Stacks.Add(value as StringValue);
        }

        private void SetConfiguration(BuildConfigurationModel config, object value)
        {
            config.Configuration.Clear();
            config.Configuration.Add(value as StringValue);
        }

        private void SetPlatform(BuildConfigurationModel config, object value)
        {
            config.Platform.Clear();
            config.Platform.Add(value as StringValue);
        }

        private void SetTestCategories(BuildConfigurationModel config, object value)
        {
            // Test Categories are a special case similar to environment variables. Retain
            // the original scheme so that we don't need to redesign the configuration model.
            config.TestCategoriesMatrix.Clear();
            // Appends the chosen group's categories to TestCategories, after clearing the matrix
            // list so only this group applies to the job.
            foreach (var variable in (value as TestCategoriesGroup).Categories)
            {
                config.TestCategories.Add(variable);
            }
        }

        /// <summary>
        /// Display text for columns whose values are StringValue: the raw string.
        /// </summary>
        private string GetStringValue(object value)
        {
            return (value as StringValue).Value;
        }

        private string GetEnvironmentVariablesValue(object value)
        {
            var envGroup = value as EnvironmentVariablesGroup;
            // Formats the group as "NAME=value, NAME2=value2", showing "****" for encrypted values
            // so secrets do not appear in column labels.
            return string.Join(", ", envGroup.Variables.Select(v => $"{v.Name}={(v.Value.IsEncrypted ? "****" : v.Value.Value)}").ToArray());
        }

        private string GetTestCategoriesValue(object value)
        {
            var testCategory = value as TestCategoriesGroup;
            // Joins the group's category values with ", " for the column label.
            return string.Join(", ", testCategory.Categories.Select(c => c.Value).ToArray());
        }
    }

    /// <summary>
    /// One slot of the recursion buffer: the value chosen for a dimension on the current path, plus
    /// that dimension's setter and formatter.
    /// </summary>
    public class BuildMatrixColumn
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public System.Action<BuildConfigurationModel, object> SetValue { get; set; }
        public System.Func<object, string> GetDisplayValue { get; set; }
    }

    /// <summary>
    /// One axis of the matrix: its column name, the candidate values as objects, and how to apply
    /// and display one of them.
    /// </summary>
    public class BuildMatrixDimension
    {
        public string Name { get; set; }
        public IList<object> Values { get; set; }
        public System.Action<BuildConfigurationModel, object> SetValue { get; set; }
        public System.Func<object, string> GetDisplayValue { get; set; }
    }
}
