/*
 * Sends the restaurant's sections, their tables and floor-plan schemas from the front API to a
 * remote gRPC section service, and uploads the schema images separately. The public
 * SynchronizeSectionsAsync(int) retries the private overload, which turns every section into a DTO
 * through the ToDto overloads and streams them over one UpdateSectionsV2 call.
 * UploadSchemaImagesAsync opens one UploadSchemaFileV1 stream per image and sends a header with
 * the MD5 checksum, then the bytes in 4096-byte chunks. The schema DTO carries only each image's
 * checksum, from the same FileUtils.CalculateMd5, so image bytes reach the server only through the
 * upload path. Every call sends the plugin's HwId as metadata.
 */
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using static Com.Zenretec.Platform.Protobuf.Service.SectionService;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.View;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FontStyle = Resto.Front.Api.Data.View.FontStyle;

namespace ZenreTec.Plugin.Services
{
    public class SectionService
    {
        /// <summary>
        /// Largest number of image bytes sent in one upload message; the last chunk of an image may
        /// be shorter.
        /// </summary>
        private const int ChunkSize = 4096;

        /// <summary>
        /// Runs a full synchronization up to attempts times and stops at the first success. For
        /// example, with attempts = 3 where the first two tries fail, it returns after the third.
        /// If all three fail, it throws the last exception after three 5-second pauses.
        /// </summary>
        public async Task SynchronizeSectionsAsync(int attempts)
        {
            Exception exception = null;

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    await SynchronizeSectionsAsync();
                }
                catch (Exception e)
                {
                    LogUtils.LogError("Synchronization restaurant sections " +
                        $"with schema definitions attempt {attempt} failed. Error: {e}");

                    // The pause also runs after the final failed attempt, before the exception is
                    // thrown.
                    Thread.Sleep(5000);

                    exception = e;

                    continue;
                }

                // Reached only when the sync finished without an exception, so the remaining
                // attempts are skipped.
                return;
            }

            // The exception is still null only when attempts is below 1; then the loop never ran
            // and the method returns without syncing.
            if (exception != null)
            {
                throw exception;
            }
        }

        private async Task SynchronizeSectionsAsync()
        {
            LogUtils.LogInfo("Start synchronization restaurant sections with schema definitions");

            // The client and the section list are fetched again on every attempt, so a retry sends
            // the sections as they are at that moment.
            var client = GrpcUtil.GetGrpcClient(c => new SectionServiceClient(c));

            var sections = PluginContext.Operations.GetRestaurantSections();

            using (var call = client.UpdateSectionsV2(MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId)))
            {
                // ToDto builds the full list before the first write, so an error during conversion
                // happens before anything is sent on the stream.
                foreach (var section in ToDto(sections))
                {
                    LogUtils.LogInfo($"Sending restaurant section {section.Name} with schema definitions");

                    await call.RequestStream.WriteAsync(section);
                }

                // Completing the request stream tells the server no more sections follow. Awaiting
                // ResponseAsync afterwards makes any server error surface here and trigger a
                // retry.
                await call.RequestStream.CompleteAsync();
                await call.ResponseAsync;
            }

            LogUtils.LogInfo("Restaurant sections with schema definitions has been synchronized");
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or see its errors. Every exception is
        /// caught and logged here instead. An error on one image is logged and the loop moves on to
        /// the next image; an error outside the per-image block ends the whole upload.
        /// </summary>
        public async void UploadSchemaImagesAsync()
        {
            try
            {
            
                LogUtils.LogInfo("Start asynchronously uploading schema images");

                var client = GrpcUtil.GetGrpcClient(c => new SectionServiceClient(c));

                var sections = PluginContext.Operations.GetRestaurantSections();

                foreach (var section in sections)
                {
                    var schema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section);
                    // Sections without a schema have no images to upload.
                    if (schema != null)
                    {
                        foreach (var image in schema.ImageElements)
                        {
                            try
                            {
                                var payload = image.Image;

                                // The checksum sent here matches the one ToDto writes into the
                                // schema's image entries, linking each upload to its schema
                                // element.
                                var checksum = FileUtils.CalculateMd5(payload);

                                LogUtils.LogInfo(
                                    $"Sending schema image for section {section.Name} with checksum {checksum}");

                                // Each image gets its own streaming call, so a failure affects
                                // only that image.
                                using (var call = client.UploadSchemaFileV1(MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId)))
                                {
                                    // The first message carries only Info: the checksum, the
                                    // section id used as the schema id (the same id ToDto gives
                                    // the schema), and the total byte count the chunks should add
                                    // up to.
                                    await call.RequestStream.WriteAsync(new SchemaFileUploadRequestInDtoV1
                                    {
                                        Info = new SchemaFileUploadRequestInDtoV1.Types.FileInfoInDtoV1
                                        {
                                            Checksum = checksum,
                                            SchemaId = section.Id.ToString(),
                                            ContentLength = payload.Length
                                        }
                                    });

                                    var offset = 0;

                                    // For a 10000-byte image this sends chunks of 4096, 4096 and
                                    // 1808 bytes. An empty image sends no chunks, only the Info
                                    // message.
                                    while (offset < payload.Length)
                                    {
                                        // The minimum limits the last chunk to the bytes that
                                        // remain, so CopyFrom never reads past the end of the
                                        // payload.
                                        var length = Math.Min(ChunkSize, payload.Length - offset);

                                        await call.RequestStream.WriteAsync(new SchemaFileUploadRequestInDtoV1
                                        {
                                            Chunk = ByteString.CopyFrom(payload, offset, length)
                                        });

                                        offset += length;
                                    }

                                    await call.RequestStream.CompleteAsync();
                                    await call.ResponseAsync;
                                }

                                LogUtils.LogInfo(
                                    $"Schema image for section {section.Name} with checksum {checksum} has been sent");
                            }
                            catch (global::Grpc.Core.RpcException ex) when (ex.StatusCode == global::Grpc.Core.StatusCode.OK)
                            {
                                LogUtils.LogInfo($"Uploading schema image for section {section.Name} skipped");
                            }
                            catch (Exception e)
                            {
                                LogUtils.LogError($"Error occured when try upload image for section {section.Name}. Message: {e.Message}, {e.StackTrace}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogError($"Error occured when try synchronize schema images. {ex.GetType()}, {ex.Message}, {ex.StackTrace}");
            }
        }

        //================================================================================= DTO

        private static IEnumerable<SectionInDtoV2> ToDto(IEnumerable<IRestaurantSection> sections)
        {
            // Builds the DTOs into a list right away, so the section schemas are read once, when
            // ToDto is called.
            var dtoSections = new List<SectionInDtoV2>();

            foreach (var section in sections)
            {
                // Section tables take the section's own name as their hall, which avoids the
                // per-table section search that TableService.GetHall would do.
                var tables = section.Tables.Select(t =>
                    TableService.ToGrpcDto(t, section.Name, t.SeatingCapacity));

                var dtoSection = new SectionInDtoV2
                {
                    Id = section.Id.ToString(),
                    Name = section.Name,
                    Tables = { tables }
                };

                var sectionSchema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section);

                // Without a schema the Schema field is left unset, and the server gets only the
                // section's id, name and tables.
                if (sectionSchema != null)
                {
                    // The schema id is the section id, as it also is for SchemaId in the image
                    // upload.
                    dtoSection.Schema = new SchemaInDtoV1
                    {
                        Id = section.Id.ToString(),
                        Width = sectionSchema.Width,
                        Height = sectionSchema.Height,
                        Marks = { ToDto(sectionSchema.MarkElements) },
                        Images = { ToDto(sectionSchema.ImageElements) },
                        Tables = { ToDto(sectionSchema.TableElements) },
                        Rectangles = { ToDto(sectionSchema.RectangleElements) },
                        Ellipses = { ToDto(sectionSchema.EllipseElements) }
                    };
                }

                dtoSections.Add(dtoSection);
            }

            return dtoSections;
        }

        private static IEnumerable<SchemaInDtoV1.Types.SchemaMarkInDtoV1> ToDto(
            IEnumerable<RestaurantSectionMark> marks)
        {
            // ToList makes each element list concrete before it is added to the repeated protobuf
            // field.
            return marks.Select(mark => new SchemaInDtoV1.Types.SchemaMarkInDtoV1
            {
                X = mark.X,
                Y = mark.Y,
                Z = mark.Z,
                Width = mark.Width,
                Height = mark.Height,
                Angle = mark.Angle,
                Text = mark.Text,
                Color = ToDto(mark.Color),
                Font = new SchemaInDtoV1.Types.SchemaFontInDtoV1
                {
                    Size = mark.Font.Size,
                    FontFamily = mark.Font.FontFamily,
                    FontStyle = ToDto(mark.Font.FontStyle)
                }
            }).ToList();
        }

        private static IEnumerable<SchemaInDtoV1.Types.SchemaImageInDtoV1> ToDto(
            IEnumerable<RestaurantSectionImage> images)
        {
            // Images are sent only as their placement and checksum; the bytes go through
            // UploadSchemaImagesAsync.
            return images.Select(image => new SchemaInDtoV1.Types.SchemaImageInDtoV1
            {
                X = image.X,
                Y = image.Y,
                Z = image.Z,
                Width = image.Width,
                Height = image.Height,
                Angle = image.Angle,
                Checksum = FileUtils.CalculateMd5(image.Image)
            }).ToList();
        }

        private static IEnumerable<SchemaInDtoV1.Types.SchemaTableInDtoV1> ToDto(
            IEnumerable<RestaurantSectionTable> tables)
        {
            // Each schema table uses the single-argument TableService.ToGrpcDto, which finds its
            // hall by searching all sections for the table id.
            return tables.Select(table => new SchemaInDtoV1.Types.SchemaTableInDtoV1
            {
                X = table.X,
                Y = table.Y,
                Z = table.Z,
                Width = table.Width,
                Height = table.Height,
                Angle = table.Angle,
                Table = TableService.ToGrpcDto(table.Table)
            }).ToList();
        }

        private static IEnumerable<SchemaInDtoV1.Types.SchemaDrawItemInDtoV1> ToDto(
            IEnumerable<RestaurantSectionRectangle> rectangles)
        {
            return rectangles.Select(rectangle => new SchemaInDtoV1.Types.SchemaDrawItemInDtoV1
            {
                X = rectangle.X,
                Y = rectangle.Y,
                Z = rectangle.Z,
                Width = rectangle.Width,
                Height = rectangle.Height,
                Angle = rectangle.Angle,
                Color = ToDto(rectangle.Color)
            }).ToList();
        }

        private static IEnumerable<SchemaInDtoV1.Types.SchemaDrawItemInDtoV1> ToDto(
            IEnumerable<RestaurantSectionEllipse> ellipses)
        {
            return ellipses.Select(ellipse => new SchemaInDtoV1.Types.SchemaDrawItemInDtoV1
            {
                X = ellipse.X,
                Y = ellipse.Y,
                Z = ellipse.Z,
                Width = ellipse.Width,
                Height = ellipse.Height,
                Angle = ellipse.Angle,
                Color = ToDto(ellipse.Color)
            }).ToList();
        }

        private static SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle ToDto(FontStyle style)
        {
            // Maps the five named front-API styles one to one.
            switch (style)
            {
                case FontStyle.Regular:
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Regular;
                case FontStyle.Bold:
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Bold;
                case FontStyle.Italic:
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Italic;
                case FontStyle.Strikeout:
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Strikeout;
                case FontStyle.Underline:
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Underline;
                default:
                    // Any other value is sent as Regular.
                    return SchemaInDtoV1.Types.SchemaFontInDtoV1.Types.FontStyle.Regular;
            }
        }

        /// <summary>
        /// Copies the alpha, red, green and blue bytes one to one, each from 0 to 255.
        /// </summary>
        private static SchemaInDtoV1.Types.SchemaColorDtoInV1 ToDto(Color color)
        {
            return new SchemaInDtoV1.Types.SchemaColorDtoInV1
            {
                A = color.A,
                R = color.R,
                G = color.G,
                B = color.B
            };
        }
    }
}
