/*
 * Converts DDS textures to the TGT texture format and back, carrying along the DDS header fields
 * that the TGT image would otherwise drop. Compress checks the DDS header and may split off the
 * largest mip levels into a temporary file. It encodes the remaining mips to the output path and
 * the split-off mips to a second file in a quality directory. Encode retries with higher quality
 * settings while the compare error stays in a middle band. Decompress maps the stored source
 * format back to a DXT variant and restores the saved header values before saving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Brivonix.Data;
using Brivonix.Image;
using Brivonix.Utils;

namespace Brivonix.Codecs
{
  using System.Text.RegularExpressions;

  public class TGTCodec : IStreamCodec
  {
    /// <summary>
    /// Checked against the full input path. With no anchors, it matches any path that contains
    /// "_n.dds", and the match is case-sensitive. A match makes Encode request forceRGBA.
    /// </summary>
    public Regex IsNormalMap { get; set; }

    public TGTCodec()
    {
      CompressExtension = ".dds";
      // Four ASCII bytes, the magic value at the start of a DDS file.
      CompressId = new byte[] { (byte)'D', (byte)'D', (byte)'S', (byte)' ' };
      DecompressExtension = ".tgt";
      Priority = 100;

      IsNormalMap = new Regex(@".*_n\.dds");
    }

    /// <summary>
    /// A set bit cleared by num - 1 leaves zero only when one bit was set. For example, 8 &amp; 7
    /// is 0, so the result is true, while 6 &amp; 5 is 4, so it is false. Zero also yields true.
    /// </summary>
    private bool IsPowerOf2(int num)
    {
      return ((num & (num - 1)) == 0);
    }

    public override void Analyse(FileDescription desc)
    {
      base.Analyse(desc);
      using (Stream stream = new FileStream(desc.FullPath, FileMode.Open, FileAccess.Read))
      {
        DdsHeader header = DdsHeader.LoadHeader(stream);
        // Reset before the null check, so an unreadable header leaves the estimate at 0.
        desc.CompressedSize = 0;
        if (null == header)
          return;
        desc.Description = string.Format("{0}x{1}x{2} - {3}", header.Width, header.Height, header.MipMapCount, header.Pf.FourCCType);
        int w = header.Width;
        int h = header.Height;
        // Dimensions stop halving at 4 for block-compressed formats and at 1 for uncompressed
        // ones.
        int minWH = 4;
        if (header.Pf.FourCCType == Fourcc.FourCC_UNKNOWN)
        {
          minWH = 1;
        }
        // Estimates the output at 2.5 bits per pixel, summed over each mip level. For a 256x256
        // image with 3 mips, that is 65536*2.5/8 = 20480, plus 5120 for 128x128, plus 1280 for
        // 64x64, giving 26880 bytes.
        float bpp = 2.5f;
        for (int mip = 0; mip < header.MipMapCount; mip++)
        {
          int area = w * h;
          desc.CompressedSize += (int)(area * bpp) / 8;
          if (w > minWH)
            w = w / 2;
          if (h > minWH)
            h = h / 2;
        }
      }
    }

    /// <summary>
    /// Returns outputFilename on success and null when the texture is skipped or encoding fails. A
    /// failure after validation deletes the temporary and output files, then rethrows.
    /// </summary>
    public override string Compress(string inputFile, string outputFilename, string qualityDir)
    {
      DdsHeader header = null;
      int removeMips;
      string outputDir = Path.GetDirectoryName(outputFilename);
      using (Stream input = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
      {
        header = DdsHeader.LoadHeader(input);
        if (null == header)
          return null;
        // Skips float formats and uncompressed pixel formats other than 24 or 32 bits per pixel.
        if (header.Pf.FourCCType == Brivonix.Image.Fourcc.FourCC_R16F || header.Pf.FourCCType == Brivonix.Image.Fourcc.FourCC_R32F ||
          (header.Pf.FourCCType == Brivonix.Image.Fourcc.FourCC_UNKNOWN && header.Pf.RGBBitCount != 32 && header.Pf.RGBBitCount != 24))
        {
          Log.Add("FAILED : Skipping texture. Format " + header.Pf.FourCCType.ToString() + " BitsPerChannel " + header.Pf.RGBBitCount);
          return null;
        }
        // Skips any texture with nonzero Caps2 or Depth, and textures where both sides are under
        // 64 pixels.
        if (header.Caps2 != 0  || header.Depth != 0 || (header.Width < 64 && header.Height < 64))
        {
          Log.Add("FAILED : Skipping texture.  Width " + header.Width + " Height " + header.Height +
            " Depth " + header.Depth + " Caps2 " + header.Caps2);
          return null;
        }
        int maxDim = Math.Max(header.Width, header.Height);
        removeMips = 0;
        // Counts the halvings needed to bring the larger side down to 512. For example, 2048 goes
        // to 1024 and then 512, so 2 mips are removed. Uncompressed textures are never split.
        if (maxDim > 512 && header.Pf.FourCCType != Fourcc.FourCC_UNKNOWN)
        {
          while (maxDim > 512)
          {
            removeMips++;
            maxDim /= 2;
          }
        }
      }

      int quality = 80;
      int chromaQuality = 67;
      // ARGB sources start at the highest chroma setting that Encode's retry cap allows.
      if (header.Pf.FourCCType == Fourcc.FourCC_ARGB)
      {
        chromaQuality = 90;
      }
      string lowerMipsFilename = null;
      string upperMipsFilename = null;
      try
      {
        // Temporary files are placed beside the output and named from the input file.
        lowerMipsFilename = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputFile) + ".low.dds");
        upperMipsFilename = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputFile) + ".top.dds");
        if (removeMips > 0)
        {
          using (Stream inputDds = new FileStream(inputFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
          {
            using (Stream loResDds = new FileStream(lowerMipsFilename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
              using (Stream hiResDds = new FileStream(upperMipsFilename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
              {
                try
                {
                  // A split that returns false or throws makes Compress return null without
                  // logging.
                  if (!SplitDdsFile(removeMips, inputDds, loResDds, hiResDds))
                  {
                    return null;
                  }
                } catch(Exception)
                {
                  return null;
                }
              }
            }
          }
        }
        else
        {
          // no split needed
          lowerMipsFilename = inputFile;
          upperMipsFilename = null;
        }
        // low res TGT
        using (Stream lowerMipsDdsStream = new FileStream(lowerMipsFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          // The lower-mip file holds the image in every case: either the split remainder or the
          // original input.
          DdsImage ddsImage = ImageManager.Load(lowerMipsDdsStream, ".dds") as DdsImage;
          ITGTexture tgtImage = Encode(ddsImage, chromaQuality, quality, IsNormalMap.IsMatch(inputFile), Path.GetFileName(inputFile));
          if (tgtImage == null)
            return null;
          using (FileStream output = new FileStream(outputFilename, FileMode.Create, FileAccess.Write))
          {
            tgtImage.Save(output);
          }
        }

        // cleanup temporary low res file
        if (lowerMipsFilename != inputFile)
          File.Delete(lowerMipsFilename);

        // high res TGT
        if (!string.IsNullOrEmpty(upperMipsFilename))
        {
          // The top mips are written under the output's file name inside qualityDir. The same
          // chroma and quality starting values are used as for the lower mips.
          string qualityFilename = Path.Combine(qualityDir, Path.GetFileName(outputFilename));
          using (Stream upperMipsDdsStream = new FileStream(upperMipsFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            DdsImage ddsImage = ImageManager.Load(upperMipsDdsStream, ".dds") as DdsImage;
            ITGTexture tgtImage = Encode(ddsImage, chromaQuality, quality, IsNormalMap.IsMatch(inputFile), Path.GetFileName(inputFile));
            if (tgtImage == null)
              return null;
            using (FileStream output = new FileStream(qualityFilename, FileMode.Create, FileAccess.Write))
            {
              tgtImage.Save(output);
            }
          }

          // cleanup temporary high res file
          File.Delete(upperMipsFilename);
        }
      }
      catch (Exception ex)
      {
        // Temporary files are removed here, along with any partial output. The input file is never
        // deleted because it can stand in as the lower-mip file.
        Log.Add("FAILED : " + ex.Message);
        // cleanup temp files
        if (File.Exists(lowerMipsFilename) && lowerMipsFilename != inputFile)
          File.Delete(lowerMipsFilename);

        if (File.Exists(upperMipsFilename))
          File.Delete(upperMipsFilename);

        if (File.Exists(outputFilename))
          File.Delete(outputFilename);

        throw;
      }
      return outputFilename;
    }

    /// <summary>
    /// Returns null when conversion fails or the compare error is too high. On success it records
    /// the DDS header values that Decompress needs to rebuild the header.
    /// </summary>
    private ITGTexture Encode(DdsImage ddsImage, int chromaQuality, int quality, bool forceRGBA, string label)
    {
      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters.Add("chromaQuality", chromaQuality);
      parameters.Add("quality", quality);
      parameters.Add("forceRGBA", forceRGBA);
      ITGTexture tgtImage = ImageManager.Convert(ddsImage, ".tgt", parameters) as ITGTexture;
      if (tgtImage == null)
        return null;

      // The enum name without its "FourCC_" prefix. Decompress matches on this text to choose a
      // DXT variant.
      tgtImage.UserData.Add("SourceFormat", ddsImage.Header.Pf.FourCCType.ToString().Replace("FourCC_", ""));
      // check if Reserved1 holds useful data
      bool hasData = false;
      // Reserved1 is saved only if at least one of its elements is nonzero.
      for (int index = 0; index < ddsImage.Header.Reserved1.Length; index++)
      {
        if (ddsImage.Header.Reserved1[index] != 0)
          { hasData = true; break; }
      }
      if (hasData)
      {
        // write reserved1 
        byte[] reservedBytes = new byte[4 * ddsImage.Header.Reserved1.Length];
        for (int index = 0; index < ddsImage.Header.Reserved1.Length; index++)
        {
          // Each element is written as 4 bytes in platform byte order. Decompress reads the bytes
          // back with BitConverter.ToInt32 at 4-byte steps.
          byte[] b = BitConverter.GetBytes(ddsImage.Header.Reserved1[index]);
          for (int loop=0; loop < b.Length; loop++)
              reservedBytes[index * b.Length + loop] = b[loop];
        }
        string base64Reserved = Convert.ToBase64String(reservedBytes);
        tgtImage.UserData.Add("DDSReserved1", base64Reserved);
      }

      if (ddsImage.Header.Reserved2 != 0)
      {
        tgtImage.UserData.Add("DDSReserved2", ddsImage.Header.Reserved2.ToString());
      }

      // The bit count is stored only for FourCC formats, because uncompressed sources keep it in
      // the converted header.
      if (ddsImage.Header.Pf.FourCCType != Fourcc.FourCC_UNKNOWN && ddsImage.Header.Pf.RGBBitCount != 0)
      {
        tgtImage.UserData.Add("RGBBitCount", ddsImage.Header.Pf.RGBBitCount.ToString());
      }

      // Errors below 1.0 are accepted. Errors from 1.0 to 5.0 trigger a retry while either setting
      // is under 90. For example, an error of 2.5 raises chroma from 67 to 72 and quality from 80
      // to 90.
      float error = ImageManager.Compare(ddsImage, tgtImage);
      if (error >= 1.0f && error <= 5.0f)
      {
        // Each retry adds at least 2 to chroma and 4 to quality, and both are capped at 90. The
        // recursion therefore ends once both settings reach 90.
        if (chromaQuality < 90 || quality < 90)
        {
          chromaQuality += (int)(2.0f * error);
          quality += (int)(4.0f * error);
          if (chromaQuality > 90)
            chromaQuality = 90;
          if (quality > 90)
            quality = 90;
          Log.Add("RETRY : error ratio " + error + " quality " + quality + " chroma " + chromaQuality + " " +label);
          return Encode(ddsImage, chromaQuality, quality, forceRGBA, label);
        }
      }
      // A high error that cannot be retried fails, and so does a negative compare result.
      if (error >= 1.0f || error < 0f)
      {
        Log.Add("FAILED : Texture compare (error ratio " + error + ")");
        return null;
      }

      return tgtImage;
    }

    /// <summary>
    /// Missing UserData entries leave their header fields as the conversion produced them.
    /// </summary>
    public override void Decompress(Stream dataIn, Stream dataOut)
    {
      ITGTexture tgtImage = ImageManager.Load(dataIn, ".tgt") as ITGTexture;
      string sourceFormat;
      tgtImage.UserData.TryGetValue("SourceFormat", out sourceFormat);

      Dictionary<string, object> parameters = new Dictionary<string, object>();
      // Source formats outside these five add no "dxt" parameter.
      if (sourceFormat.Equals("Dxt1", StringComparison.InvariantCultureIgnoreCase))
      {
        parameters.Add("dxt", 1);
      }
      else if (sourceFormat.Equals("Dxt3", StringComparison.InvariantCultureIgnoreCase))
      {
        parameters.Add("dxt", 3);
      }
      else if (sourceFormat.Equals("Dxt5", StringComparison.InvariantCultureIgnoreCase))
      {
        parameters.Add("dxt", 5);
      }
      else if (sourceFormat.Equals("ATI1", StringComparison.InvariantCultureIgnoreCase))
      {
        parameters.Add("dxt", 6);
      }
      else if (sourceFormat.Equals("ATI2", StringComparison.InvariantCultureIgnoreCase))
      {
        parameters.Add("dxt", 7);
      }
      DdsImage ddsImage = ImageManager.Convert(tgtImage, ".dds", parameters) as DdsImage;

      // write reserved data 
      string base64Reserved = null;
      string reserved2 = null;
      tgtImage.UserData.TryGetValue("DDSReserved1", out base64Reserved);
      tgtImage.UserData.TryGetValue("DDSReserved2", out reserved2);

      if (base64Reserved != null)
      {
        byte[] reservedBytes = Convert.FromBase64String(base64Reserved);
        // Each 4-byte group restores one Reserved1 element, in the order Encode wrote them.
        for (int index = 0; index < reservedBytes.Length / 4; index++)
          ddsImage.Header.Reserved1[index] = BitConverter.ToInt32(reservedBytes, index * 4);
      }

      int tmp;
      if (reserved2 != null)
      {
        if (Int32.TryParse(reserved2, out tmp))
          ddsImage.Header.Reserved2 = tmp;
      }

      string rgbBitCount = null;
      tgtImage.UserData.TryGetValue("RGBBitCount", out rgbBitCount);

      if (rgbBitCount != null)
      {
        if (Int32.TryParse(rgbBitCount, out tmp))
          ddsImage.Header.Pf.RGBBitCount = tmp;
      }

      ddsImage.Save(dataOut);
    }

    /// <summary>
    /// Opens the files and delegates to the stream overload. It always returns outputFilename.
    /// </summary>
    public override string Decompress(string inputFile, string outputFilename)
    {
      using (Stream input = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        using (Stream output = new FileStream(outputFilename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
          Decompress(input, output);
        }
      }
      return outputFilename;
    }

    /// <summary>
    /// Moves the first numLevelsToRemove mip levels into upperMips and the rest into lowerMips.
    /// Each part gets its own header, and the method returns false for volume or Caps2 textures.
    /// Block sizes assume 4x4 blocks of 8 bytes for DXT1 and 16 bytes otherwise.
    /// </summary>
    bool SplitDdsFile(int numLevelsToRemove, Stream ddsStream, Stream lowerMips, Stream upperMips)
    {
      DdsHeader header = DdsHeader.LoadHeader(ddsStream);
      ddsStream.Seek(0, SeekOrigin.Begin);
      // The header is loaded a second time to get a separate copy for the upper part. This also
      // leaves the stream positioned at the first mip's data.
      DdsHeader upperMipsHeader = DdsHeader.LoadHeader(ddsStream);

      if (header.Caps2 != 0 || header.Depth != 0)
      {
        return false;
      }
      // The upper header keeps the full width and height but lists only the removed levels.
      upperMipsHeader.MipMapCount = numLevelsToRemove;
      if (upperMips != null)
      {
        BinaryWriter upperMipsWriter = new BinaryWriter(upperMips);
        upperMipsHeader.WriteHeader(upperMipsWriter);
      }
      for (int i=0; i<numLevelsToRemove; i++)
      {
        // Width times height divided by 16 gives the 4x4 block count. For example, a 1024x1024
        // DXT5 level is 65536 blocks of 16 bytes, or 1048576 bytes.
        int size = header.Width * header.Height / 16;
        if (header.Pf.FourCCType == Fourcc.FourCC_DXT1)
        {
          size *= 8;
        }
        else
        {
          size *= 16;
        }
        if (upperMips != null)
        {
          byte[] data = new byte[size];
          ddsStream.Read(data, 0, size);
          upperMips.Write(data, 0, size);
        }
        else
        {
          ddsStream.Seek(size, SeekOrigin.Current);
        }
        header.Width /= 2;
        header.Height /= 2;
        header.MipMapCount--;
        // Halving both sides quarters the top-level byte size that the lower header records.
        header.PitchOrLinearSize /= 4;
      }
      BinaryWriter lowerMipsStream = new BinaryWriter(lowerMips);
      header.WriteHeader(lowerMipsStream);

      // Everything after the removed levels is copied unchanged behind the adjusted header.
      byte[] restOfFile = new byte[ddsStream.Length - ddsStream.Position];
      ddsStream.Read(restOfFile, 0, restOfFile.Length);
      lowerMips.Write(restOfFile, 0, restOfFile.Length);

      return true;
    }


  }
}
