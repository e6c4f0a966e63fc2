/* Stand-in for the native library "shale": the entry points the Shale plug-in calls through
 * src/Core/ShaleLib.cs. Every function returns 0 on success; on failure a non-zero status, with
 * the message from shale_last_error_message(). The enum values match the C# enums in src/Core. */
#ifndef SHALE_H
#define SHALE_H

#include <stddef.h>

enum shale_status { SHALE_OK = 0, SHALE_ERR_ARGUMENT = 1, SHALE_ERR_IO = 2, SHALE_ERR_FORMAT = 3 };

/* ShaleLibVersionKind */
enum shale_version_kind { SHALE_VERSION_ENVIRONMENT = 0, SHALE_VERSION_MODEL = 1, SHALE_VERSION_VIDEO = 2 };
/* ShaleLibTileFormat and ShaleLibColorSource (used only by tile-and-encode, which is left out) */
enum shale_tile_format { SHALE_TILE_JPG = 0, SHALE_TILE_EXR = 1, SHALE_TILE_KTX2 = 2 };
enum shale_color_source { SHALE_COLOR_SRGB_DISPLAY_REFERRED = 0 };
/* ShaleLibSidecarMode */
enum shale_sidecar_mode { SHALE_SIDECAR_PANORAMA = 0, SHALE_SIDECAR_IMAGE = 1 };

const char *shale_last_error_message(void);
int shale_upload_plan_build_file(const char *version_dir, const char *output_path);
int shale_upload_form_build_file(const char *grant_json, const char *name, const char *file_path,
                                 const char *body_path, char *content_type_out, size_t content_type_out_size);
int shale_version_files_build_file(int kind, const char *file, const char *thumbnail, const char *hash,
                                   const char *output_path);
int shale_embeds_build_file(const char *scene_graph_path, const char *tags_path, const char *output_path);
int shale_gltf_normalize_file(const char *input_glb_path, const char *output_glb_path, char *content_hash_out,
                              size_t content_hash_out_size);
int shale_sidecar_build_file(const char *note_json, int mode, int image_width, int image_height,
                             const char *author_fallback, const char *output_path);

#endif
