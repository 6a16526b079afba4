/*
 * Builds the settings for sending data to a cloud service, and packages data entries for sending.
 * InitTDUConfiguration checks the Authenticode signature of the running assembly's own file, stops
 * on failure, and then puts the signer certificate hash into the configuration. CreatePayloadUnit
 * takes a datatype id from a newly created metadata object and wraps the mapped entries.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.DataVault.SybeFen;

public static class TransmissionDataConfig
{
    public enum SchemaId
    {
        AlertId = 1000,
        AnalysisId = 1001,
        CollectionId = 1002,
    }

    private static readonly int SchemaVersion = 1;
    private static readonly int DataClassification = 30;

    public static TransmissionConfiguration
        InitTDUConfiguration(
            SchemaId schemaId, Priority priority)
    {
        //
        // Initialize the transmission configuration.
        //
        PeAuthenticodeVerifier verifier = new PeAuthenticodeVerifier();
        // Location is the file of the assembly holding this code, so this library checks its own
        // signature.
        var fullFilePath = Assembly.GetExecutingAssembly().Location;

        byte[] getCertFromFile()
        {
            using (var cert = X509Certificate.CreateFromSignedFile(fullFilePath))
            {
                return cert.GetCertHash();
            }
        }

        // The file stays open for reading until the configuration is built, so verification and
        // the hash read both run inside this block.
        using (var file = new FileLock(
            fullFilePath, default(PathCheckOption), true, new FileLockOptions(
                FileAccess.Read,
                FileShare.Read)))
        {
            var result = verifier.Verify(file, false);
            // Any nonzero result counts as failure.
            if (result != 0)
            {
                throw new SecurityException("Verify file failed: Not allowed upload data to the cloud.");
            }

            // The value is the SHA-1 hash of the signer certificate, not of the file.
            var certHashBytes = getCertFromFile();

            return new TransmissionConfiguration(
                (int)schemaId, SchemaVersion, DataClassification, priority, certHashBytes
                );
        }
    }
    /// <summary>
    /// Converts aggregated data entries to Tech Hub data types and a payload unit.
    /// Each entry is mapped to a datatype item using <paramref name="createDatatypeItem"/>.
    /// </summary>
    public static PayloadUnit CreatePayloadUnit<TStamped>((Type type, IEnumerable<TStamped>? data) data, Func<TStamped, IDatatypeItem> createDatatypeItem)
        where TStamped : StampedDatatypeItem
    {
        // The type needs a public parameterless constructor and must implement the interface, or
        // the cast throws.
        var instance = (IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(data.type)!;
        var metadata = instance.Metadata;

        if (data.data is null)
        {
            // Null data gives an empty unit marked Failure, while an empty sequence gives Success.
            return new PayloadUnit(metadata.DatatypeId, Enumerable.Empty<IDatatypeItem>()) { Status = new PayloadUnit.Failure() };
        }

        // Select is lazy, so createDatatypeItem runs only when the items are enumerated.
        return new PayloadUnit(metadata.DatatypeId, data.data.Select(createDatatypeItem)) { Status = new PayloadUnit.Success() };
    }
}
