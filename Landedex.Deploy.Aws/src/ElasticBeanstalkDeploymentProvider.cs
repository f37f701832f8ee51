/*
 * Redeploys one NuGet-package artifact to an existing AWS Elastic Beanstalk environment. Deploy
 * copies the provider settings into fields. UploadArtifact then runs the steps in a fixed order:
 * check that the environment is Ready and record its id, upload the package to the Beanstalk
 * storage bucket in S3, register it as a new application version, and request an environment
 * update to that version. The S3 and Beanstalk clients are created on first use and cached, so
 * they are built from the region, credentials and retry count that Deploy has already set. Any
 * failing step throws, and the steps after it do not run.
 */
using Amazon;
using Amazon.ElasticBeanstalk;
using Amazon.ElasticBeanstalk.Model;
using Amazon.Runtime;
using Amazon.S3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.Aws
{
    class ElasticBeanstalkDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        IDeploymentContext context;
        IDeploymentConsole console;
        IDictionary<string, string> providerSettings;

        IAmazonS3 _s3client;
        IAmazonElasticBeanstalk _beanstalkClient;

        string _applicationName;
        string _environmentName;
        /// <summary>
        /// Set once per Deploy call as "v" followed by the current UTC time in yyyyMMddHHmmss form.
        /// It is used as the application version label and inside the S3 key.
        /// </summary>
        string _versionLabel;
        string _region;
        /// <summary>
        /// Assigned only by ValidateEnvironment once the environment is found Ready; read when
        /// printing the console URL.
        /// </summary>
        string _environmentId;
        /// <summary>
        /// Always starts with exactly one slash, because Deploy normalizes the setting.
        /// </summary>
        string _healthcheck;

        AWSCredentials _сredentials;

        /// <summary>
        /// Stays 0 when max_error_retry is missing or not an integer, since int.TryParse writes 0
        /// on failure. That 0 is then passed as MaxErrorRetry to both clients.
        /// </summary>
        int _maxErrorRetry;

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            // The fields must be filled before any client is requested, because GetS3Client and
            // GetBeanstalkClient read _region, _сredentials and _maxErrorRetry.
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            _applicationName = GetMandatorySetting(providerSettings, "application_name");
            _environmentName = GetMandatorySetting(providerSettings, "environment_name");
            _region = GetMandatorySetting(providerSettings, "region");
            // A missing or blank setting falls back to "/healthcheck". Otherwise leading slashes
            // are trimmed and one is added back, so "status" and "//status" both become "/status".
            _healthcheck = String.IsNullOrWhiteSpace(GetOptionalSetting(providerSettings, "healthcheck")) ? "/healthcheck" : "/" + GetOptionalSetting(providerSettings, "healthcheck").TrimStart(new[] { '/' });
            _сredentials = new BasicAWSCredentials(GetMandatorySetting(providerSettings, "access_key_id"), GetMandatorySetting(providerSettings, "secret_access_key"));

            _versionLabel = "v" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmmss");
            int.TryParse(GetOptionalSetting(providerSettings, "max_error_retry"), out _maxErrorRetry);

            // Only NuGet-package artifacts are considered. The cancellation token passed on here
            // reaches only the S3 upload; the Beanstalk calls do not take it.
            var artifact = SelectSingleArtifact(context, providerSettings, ArtifactType.NuGetPackage, "AWS Elastic Beanstalk");
            await UploadArtifact(artifact, cancellationToken);
        }

        async Task UploadArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            // The artifact stream is opened before validation and spans every step. PutObjectAsync
            // closes it through AutoCloseStream, and the using block disposes it again.
            using (Stream sourceStream = await GetArtifactSourceStream(artifact))
            {
                // Must run first, since it records _environmentId, which the URL printed at the
                // end needs, and it stops before anything is uploaded.
                await ValidateEnvironment();

                console.WriteLine("...starting redeployment to AWS Elastic Beanstalk environment '" + _environmentName + "'");

                S3Location s3Location = await UploadDeploymentPackage(sourceStream, artifact, cancellationToken);

                // The version has to exist before UpdateEnvironment can point the environment at
                // _versionLabel.
                await CreateApplicationVersion(s3Location);

                console.WriteLine($"...requesting update of environment '{_environmentName}' with application version '{_versionLabel}'");
                await UpdateEnvironment();

                console.WriteLine("...environment update requested successfully. AWS Console URL to monitor update status: " + $"https://{_region}.console.aws.amazon.com/elasticbeanstalk/home?region={_region}#/environment/dashboard?applicationName={_applicationName}&environmentId={_environmentId}");
                console.WriteLine("OK", ConsoleColor.Green);
            }
        }

        /// <summary>
        /// Looks up the named environment within the application, leaving deleted ones out. It
        /// throws when no non-terminated match exists or the match is not Ready. When it is Ready,
        /// it also throws if the application already has a version whose label matches
        /// _versionLabel, ignoring case. Only when both checks pass does it record the environment
        /// id.
        /// </summary>
        async Task ValidateEnvironment()
        {
            var beanstalkClient = GetBeanstalkClient();

            var edRequest = new DescribeEnvironmentsRequest()
            {
                ApplicationName = _applicationName,
                EnvironmentNames = new List<string>() { _environmentName },
                IncludeDeleted = false
            };

            DescribeEnvironmentsResponse edResponse = await beanstalkClient.DescribeEnvironmentsAsync(edRequest);

            // If several non-terminated environments come back, the first one in the response
            // order is used.
            var environmentDescription = edResponse.Environments.
                FirstOrDefault(e => e.Status != EnvironmentStatus.Terminated);

            if (environmentDescription != null)
            {
                if (environmentDescription.Status == EnvironmentStatus.Ready)
                {
                    console.WriteLine("...environment '" + _environmentName + "' found and available for redeployment.");

                    var avResponse = await beanstalkClient.DescribeApplicationVersionsAsync(new DescribeApplicationVersionsRequest()
                    {
                        ApplicationName = _applicationName
                    });

                    // The null and count checks let an empty or missing version list pass. A
                    // matching label would make CreateApplicationVersion register a label that
                    // already exists, so deployment stops here instead.
                    if (avResponse != null && avResponse.ApplicationVersions != null &&
                        avResponse.ApplicationVersions.Count > 0 && avResponse.ApplicationVersions.Any(av => String.Equals(av.VersionLabel, _versionLabel, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception("requested version '" + _versionLabel + "' already exists for application, but redeployment of existing version is not implemented in LandeDex AWS Elastic Beanstalk deployment provider yet.");
                    }

                    // This is the only place _environmentId is assigned.
                    _environmentId = environmentDescription.EnvironmentId;
                }
                else
                {
                    throw new Exception($"...found environment '{_environmentName}' but it is not at 'Ready' state (status is '{environmentDescription.Status}').\r\nRedeployment cannot proceed at this time.");
                }
            }
            else
            {
                throw new Exception($"...did not find existing environment '{_environmentName}' for redeployment of application '{_applicationName}' in region '{_region}', or environment not at 'Ready' state.\r\nRedeployment cannot proceed.");
            }
        }

        /// <summary>
        /// Asks Beanstalk for its storage bucket, makes sure that bucket exists, and puts the
        /// package there. For application "My App" and file "pkg.nupkg", the key is
        /// "My-App/AWSDeploymentArchive_My-App_v&lt;timestamp&gt;.nupkg": spaces become dashes, and
        /// {0} appears twice in the format string.
        /// </summary>
        async Task<S3Location> UploadDeploymentPackage(Stream sourceStream, DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            var storageLocation = await GetBeanstalkClient().CreateStorageLocationAsync();

            string uploadBucket = storageLocation.S3Bucket;
            string key = string.Format("{0}/AWSDeploymentArchive_{0}_{1}{2}", _applicationName.Replace(' ', '-'), _versionLabel.Replace(' ', '-'), Path.GetExtension(artifact.FileName));

            // PrepareUploadBucket returns true or throws, so in the shown code the check below
            // only passes through.
            bool preparedOk = await PrepareUploadBucket(uploadBucket);
            if (!preparedOk)
            {
              throw new Exception("Detected error in deployment bucket preparation; abandoning deployment");
            }

            console.WriteLine("....uploading application deployment package to Amazon S3");
            console.WriteLine($"......uploading from file {artifact.FileName}, size {artifact.Size} bytes");

            var s3 = GetS3Client();
            var putRequest = new Amazon.S3.Model.PutObjectRequest()
            {
                BucketName = uploadBucket,
                Key = key,
                InputStream = sourceStream,
                AutoCloseStream = true
            };

            // Only this call honours the cancellation token among the Beanstalk deployment steps.
            await s3.PutObjectAsync(putRequest, cancellationToken);

            // This location is the source bundle that CreateApplicationVersion registers.
            return new S3Location() { S3Bucket = uploadBucket, S3Key = key };
        }

        /// <summary>
        /// AutoCreateApplication is false, so the application must already exist.
        /// ValidateEnvironment has already found an environment in it.
        /// </summary>
        async Task CreateApplicationVersion(S3Location s3Location)
        {
            var cavRequest = new CreateApplicationVersionRequest()
            {
                ApplicationName = _applicationName,
                AutoCreateApplication = false,
                VersionLabel = _versionLabel,
                SourceBundle = s3Location
            };

            await GetBeanstalkClient().CreateApplicationVersionAsync(cavRequest);
        }

        /// <summary>
        /// A single request switches the environment to _versionLabel, sets the application
        /// healthcheck URL option, and removes the ELB healthcheck Target option. The call returns
        /// once the update is requested, not when it completes, which is why Deploy prints a
        /// console URL for monitoring.
        /// </summary>
        async Task UpdateEnvironment()
        {
            var optionsToSet = new List<ConfigurationOptionSetting>() {
                        new ConfigurationOptionSetting() {
                            Namespace = "aws:elasticbeanstalk:application",
                            OptionName = "Application Healthcheck URL",
                            Value = _healthcheck
                        }
                    };

            var optionsToRemove = new List<OptionSpecification>
            {
                new OptionSpecification
                {
                    Namespace = "aws:elb:healthcheck",
                    OptionName = "Target"
                }
            };

            var ueRequest = new UpdateEnvironmentRequest()
            {
                EnvironmentName = _environmentName,
                VersionLabel = _versionLabel,
                OptionSettings = optionsToSet,
                OptionsToRemove = optionsToRemove
            };

            await GetBeanstalkClient().UpdateEnvironmentAsync(ueRequest);
        }

        /// <summary>
        /// Creates the bucket, or accepts it when it already exists and the S3 error code says the
        /// caller owns it. It returns true or throws. A 409 Conflict with any other error code
        /// means the name is taken by another owner. Any non-409 S3 error is rethrown with its
        /// status.
        /// </summary>
        async Task<bool> PrepareUploadBucket(string uploadBucket)
        {
            bool preparedOk = false;

            console.WriteLine("...making sure upload bucket '" + uploadBucket + "' exists");

            try
            {
                var s3 = GetS3Client();
                var putRequest = new Amazon.S3.Model.PutBucketRequest()
                {
                    BucketName = uploadBucket
                };

                await s3.PutBucketAsync(putRequest);
                preparedOk = true;
            }
            catch (AmazonS3Exception exception)
            {
                if (exception.StatusCode != HttpStatusCode.Conflict)
                {
                    throw new Exception($"Attempt to create deployment upload bucket caught AmazonS3Exception, StatusCode '{exception.StatusCode}', Message '{exception.Message}'");
                }

                if (exception.ErrorCode != "BucketAlreadyOwnedByYou")
                {
                    throw new Exception($"Unable to use bucket name '{uploadBucket}'; bucket exists but is not owned by you\r\n...S3 error was '{exception.Message}'.");
                }

                console.WriteLine("..a bucket with name '" + uploadBucket + "' already exists and will be used for upload");
                preparedOk = true;
            }
            catch (Exception exception)
            {
                throw new Exception("Attempt to create deployment upload bucket caught Exception, Message '" + exception.Message + "'");
            }
            return preparedOk;
        }

        IAmazonElasticBeanstalk GetBeanstalkClient()
        {
            if (_beanstalkClient == null)
            {
                // The endpoint hostname is the region's in its partition, and requests are signed
                // for the region.
                RegionEndpoint endpoint = RegionEndpoint.GetBySystemName(_region);
                var config = new AmazonElasticBeanstalkConfig
                {
                    ServiceURL = EnvironmentUtility.GetTweakEnvironmentVariable("AWS_ENDPOINT_URL_ELASTIC_BEANSTALK", $"https://elasticbeanstalk.{_region}.{endpoint.PartitionDnsSuffix}"),
                    AuthenticationRegion = _region,
                    MaxErrorRetry = _maxErrorRetry
                };
                _beanstalkClient = new AmazonElasticBeanstalkClient(_сredentials, config);
            }
            return _beanstalkClient;
        }

        IAmazonS3 GetS3Client()
        {
            if (_s3client == null)
            {
                RegionEndpoint endpoint = RegionEndpoint.GetBySystemName(_region);
                var config = new AmazonS3Config
                {
                    ServiceURL = EnvironmentUtility.GetTweakEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"https://s3.{_region}.{endpoint.PartitionDnsSuffix}"),
                    AuthenticationRegion = _region,
                    MaxErrorRetry = _maxErrorRetry
                };
                _s3client = new AmazonS3Client(_сredentials, config);
            }
            return _s3client;
        }
    }
}
