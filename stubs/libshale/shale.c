/* Stand-in for the native library "shale": builds the upload plan, the multipart upload form, the
 * version files record, the embeds body and the viewer's sidecar, and wraps a GLB's top-level
 * nodes under one root node. JSON goes through cJSON. */
#define _GNU_SOURCE
#include "shale.h"

#include <cjson/cJSON.h>
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static __thread char last_error[1024];

static int fail(int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return status;
}

const char *shale_last_error_message(void)
{
    return last_error;
}

/* Reads a whole file into a NUL-terminated buffer the caller frees. */
static int read_file(const char *path, char **data, size_t *length)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return fail(SHALE_ERR_IO, "cannot read %s: %s", path, strerror(errno));
    fseek(file, 0, SEEK_END);
    *length = (size_t)ftell(file);
    rewind(file);
    *data = malloc(*length + 1);
    size_t got = fread(*data, 1, *length, file);
    fclose(file);
    (*data)[got] = 0;
    if (got != *length) {
        free(*data);
        return fail(SHALE_ERR_IO, "cannot read %s", path);
    }
    return SHALE_OK;
}

static int read_json(const char *path, cJSON **json)
{
    char *data;
    size_t length;
    int status = read_file(path, &data, &length);
    if (status)
        return status;
    *json = cJSON_ParseWithLength(data, length);
    free(data);
    return *json ? SHALE_OK : fail(SHALE_ERR_FORMAT, "%s is not valid JSON", path);
}

static int write_file(const char *path, const void *data, size_t length)
{
    FILE *file = fopen(path, "wb");
    if (!file)
        return fail(SHALE_ERR_IO, "cannot write %s: %s", path, strerror(errno));
    size_t put = fwrite(data, 1, length, file);
    return fclose(file) == 0 && put == length ? SHALE_OK : fail(SHALE_ERR_IO, "cannot write %s", path);
}

/* Writes the JSON unformatted and frees it. */
static int write_json(const char *path, cJSON *json)
{
    char *text = cJSON_PrintUnformatted(json);
    cJSON_Delete(json);
    int status = write_file(path, text, strlen(text));
    free(text);
    return status;
}

/* ---- upload plan: every file under the version folder by its relative '/' name, sorted ---- */

typedef struct {
    char **items;
    size_t count, capacity;
} name_list;

static int collect_names(const char *root, const char *relative, name_list *names)
{
    char folder[PATH_MAX];
    snprintf(folder, sizeof folder, "%s%s%s", root, *relative ? "/" : "", relative);
    DIR *dir = opendir(folder);
    if (!dir)
        return fail(SHALE_ERR_IO, "cannot open folder %s: %s", folder, strerror(errno));
    int status = SHALE_OK;
    struct dirent *entry;
    while (!status && (entry = readdir(dir))) {
        if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, ".."))
            continue;
        char name[PATH_MAX], path[2 * PATH_MAX];
        struct stat info;
        snprintf(name, sizeof name, "%s%s%s", relative, *relative ? "/" : "", entry->d_name);
        snprintf(path, sizeof path, "%s/%s", root, name);
        if (stat(path, &info))
            status = fail(SHALE_ERR_IO, "cannot read %s: %s", path, strerror(errno));
        else if (S_ISDIR(info.st_mode))
            status = collect_names(root, name, names);
        else if (S_ISREG(info.st_mode)) {
            if (names->count == names->capacity) {
                names->capacity = names->capacity ? names->capacity * 2 : 16;
                names->items = realloc(names->items, names->capacity * sizeof *names->items);
            }
            names->items[names->count++] = strdup(name);
        }
    }
    closedir(dir);
    return status;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

int shale_upload_plan_build_file(const char *version_dir, const char *output_path)
{
    name_list names = {0};
    int status = collect_names(version_dir, "", &names);
    cJSON *plan = cJSON_CreateObject();
    cJSON *files = cJSON_AddArrayToObject(plan, "files");
    qsort(names.items, names.count, sizeof *names.items, compare_names);
    for (size_t i = 0; i < names.count; i++) {
        cJSON *file = cJSON_CreateObject();
        cJSON_AddStringToObject(file, "name", names.items[i]);
        cJSON_AddItemToArray(files, file);
        free(names.items[i]);
    }
    free(names.items);
    if (status) {
        cJSON_Delete(plan);
        return status;
    }
    return write_json(output_path, plan);
}

/* ---- upload form: the grant's fields in order, then the file part named "file" ---- */

int shale_upload_form_build_file(const char *grant_json, const char *name, const char *file_path,
                                 const char *body_path, char *content_type_out, size_t content_type_out_size)
{
    cJSON *grant = cJSON_Parse(grant_json);
    if (!cJSON_IsObject(grant)) {
        cJSON_Delete(grant);
        return fail(SHALE_ERR_FORMAT, "the upload grant is not a JSON object");
    }
    char *data;
    size_t length;
    int status = read_file(file_path, &data, &length);
    if (status) {
        cJSON_Delete(grant);
        return status;
    }
    /* A random boundary, which the file's bytes are unlikely to contain. */
    unsigned char random[16];
    char boundary[64] = "----ShaleFormBoundary";
    getentropy(random, sizeof random);
    for (size_t i = 0; i < sizeof random; i++)
        sprintf(boundary + strlen(boundary), "%02x", random[i]);

    FILE *body = fopen(body_path, "wb");
    if (!body)
        status = fail(SHALE_ERR_IO, "cannot write %s: %s", body_path, strerror(errno));
    cJSON *fields = body ? cJSON_GetObjectItemCaseSensitive(grant, "fields") : NULL, *field;
    cJSON_ArrayForEach(field, fields) {
        if (!cJSON_IsString(field)) {
            status = fail(SHALE_ERR_FORMAT, "upload grant field %s is not a string", field->string);
            break;
        }
        fprintf(body, "--%s\r\nContent-Disposition: form-data; name=\"%s\"\r\n\r\n%s\r\n",
                boundary, field->string, field->valuestring);
    }
    if (body && !status) {
        fprintf(body, "--%s\r\nContent-Disposition: form-data; name=\"file\"; filename=\"%s\"\r\n"
                      "Content-Type: application/octet-stream\r\n\r\n", boundary, name);
        fwrite(data, 1, length, body);
        fprintf(body, "\r\n--%s--\r\n", boundary);
    }
    if (body && fclose(body) && !status)
        status = fail(SHALE_ERR_IO, "cannot write %s", body_path);
    free(data);
    cJSON_Delete(grant);
    if (!status && (size_t)snprintf(content_type_out, content_type_out_size,
                                    "multipart/form-data; boundary=%s", boundary) >= content_type_out_size)
        status = fail(SHALE_ERR_ARGUMENT, "the content type does not fit in %zu bytes", content_type_out_size);
    return status;
}

/* ---- version files record: {"files": {kind, file or manifest, thumbnail, hash}} ---- */

int shale_version_files_build_file(int kind, const char *file, const char *thumbnail, const char *hash,
                                   const char *output_path)
{
    static const char *const kinds[] = {"environment", "model", "video"};
    if (kind < SHALE_VERSION_ENVIRONMENT || kind > SHALE_VERSION_VIDEO)
        return fail(SHALE_ERR_ARGUMENT, "unknown version kind %d", kind);
    cJSON *record = cJSON_CreateObject();
    cJSON *files = cJSON_AddObjectToObject(record, "files");
    cJSON_AddStringToObject(files, "kind", kinds[kind]);
    /* An environment's file is its manifest. */
    cJSON_AddStringToObject(files, kind == SHALE_VERSION_ENVIRONMENT ? "manifest" : "file", file);
    if (thumbnail)
        cJSON_AddStringToObject(files, "thumbnail", thumbnail);
    if (hash)
        cJSON_AddStringToObject(files, "hash", hash);
    return write_json(output_path, record);
}

/* ---- embeds: each tag joined to the scene-graph node whose hash is the tag's node ---- */

int shale_embeds_build_file(const char *scene_graph_path, const char *tags_path, const char *output_path)
{
    cJSON *scene_graph = NULL, *tags = NULL;
    int status = read_json(scene_graph_path, &scene_graph);
    if (!status)
        status = read_json(tags_path, &tags);
    cJSON *graph = cJSON_GetObjectItemCaseSensitive(scene_graph, "graph");
    if (!status && (!cJSON_IsArray(graph) || !cJSON_IsArray(tags)))
        status = fail(SHALE_ERR_FORMAT, "the scene graph needs a \"graph\" array and the tags must be an array");
    cJSON *embeds = cJSON_CreateObject();
    cJSON *list = cJSON_AddArrayToObject(embeds, "embeds");
    cJSON *joined = status ? NULL : tags, *tag, *node;
    cJSON_ArrayForEach(tag, joined) {
        cJSON *version_id = cJSON_GetObjectItemCaseSensitive(tag, "version_id");
        cJSON *tag_node = cJSON_GetObjectItemCaseSensitive(tag, "node");
        if (!cJSON_IsString(version_id) || !cJSON_IsNumber(tag_node)) {
            status = fail(SHALE_ERR_FORMAT, "an embed tag needs a string \"version_id\" and a number \"node\"");
            break;
        }
        /* A tag whose object is not in the scene graph is left out. */
        cJSON_ArrayForEach(node, graph) {
            cJSON *hash = cJSON_GetObjectItemCaseSensitive(node, "hash");
            if (cJSON_IsNumber(hash) && hash->valuedouble == tag_node->valuedouble) {
                cJSON *embed = cJSON_CreateObject();
                cJSON_AddStringToObject(embed, "version_id", version_id->valuestring);
                cJSON_AddNumberToObject(embed, "node", tag_node->valuedouble);
                cJSON *name = cJSON_GetObjectItemCaseSensitive(node, "name");
                cJSON_AddStringToObject(embed, "name", cJSON_IsString(name) ? name->valuestring : "");
                cJSON_AddItemToArray(list, embed);
                break;
            }
        }
    }
    cJSON_Delete(scene_graph);
    cJSON_Delete(tags);
    if (status) {
        cJSON_Delete(embeds);
        return status;
    }
    return write_json(output_path, embeds);
}

/* ---- GLB: the scene's top-level nodes wrapped under one new root node "ShaleExportRoot" ---- */

static void put_u32(unsigned char *at, uint32_t value)
{
    memcpy(at, &value, 4);
}

int shale_gltf_normalize_file(const char *input_glb_path, const char *output_glb_path, char *content_hash_out,
                              size_t content_hash_out_size)
{
    /* The hash is not read by the caller and is left empty. */
    if (content_hash_out_size)
        content_hash_out[0] = 0;
    char *glb;
    size_t length;
    int status = read_file(input_glb_path, &glb, &length);
    if (status)
        return status;
    uint32_t json_length = 0;
    if (length >= 20)
        memcpy(&json_length, glb + 12, 4);
    if (length < 20 || memcmp(glb, "glTF", 4) || 20 + (size_t)json_length > length) {
        free(glb);
        return fail(SHALE_ERR_FORMAT, "%s is not a binary glTF file", input_glb_path);
    }
    cJSON *root = cJSON_ParseWithLength(glb + 20, json_length);
    if (!cJSON_IsObject(root)) {
        cJSON_Delete(root);
        free(glb);
        return fail(SHALE_ERR_FORMAT, "the JSON chunk of %s does not parse", input_glb_path);
    }
    /* As ShaleGlbRootGroupRewriter: the default scene (or scene 0); zero or one top-level node, or
     * no node list, leaves the file as it is. */
    cJSON *scene_index = cJSON_GetObjectItemCaseSensitive(root, "scene");
    cJSON *scene = cJSON_GetArrayItem(cJSON_GetObjectItemCaseSensitive(root, "scenes"),
                                      cJSON_IsNumber(scene_index) ? scene_index->valueint : 0);
    cJSON *top_level = cJSON_GetObjectItemCaseSensitive(scene, "nodes");
    cJSON *nodes = cJSON_GetObjectItemCaseSensitive(root, "nodes");
    if (!cJSON_IsArray(top_level) || cJSON_GetArraySize(top_level) <= 1 || !cJSON_IsArray(nodes)) {
        status = write_file(output_glb_path, glb, length);
    } else {
        int root_index = cJSON_GetArraySize(nodes);
        cJSON *wrapper = cJSON_CreateObject();
        cJSON_AddStringToObject(wrapper, "name", "ShaleExportRoot");
        cJSON_AddItemToObject(wrapper, "children", cJSON_Duplicate(top_level, 1));
        cJSON_AddItemToArray(nodes, wrapper);
        cJSON_ReplaceItemInObjectCaseSensitive(scene, "nodes", cJSON_CreateIntArray(&root_index, 1));

        /* Header, the JSON chunk padded with spaces to four bytes, then the later chunks unchanged. */
        char *json = cJSON_PrintUnformatted(root);
        size_t raw = strlen(json), padded = (raw + 3) & ~(size_t)3;
        size_t rest = length - 20 - json_length, total = 20 + padded + rest;
        unsigned char *out = malloc(total);
        memcpy(out, glb, 8);
        put_u32(out + 8, (uint32_t)total);
        put_u32(out + 12, (uint32_t)padded);
        put_u32(out + 16, 0x4E4F534A);
        memcpy(out + 20, json, raw);
        memset(out + 20 + raw, ' ', padded - raw);
        memcpy(out + 20 + padded, glb + 20 + json_length, rest);
        status = write_file(output_glb_path, out, total);
        free(out);
        free(json);
    }
    cJSON_Delete(root);
    free(glb);
    return status;
}

/* ---- sidecar: the viewer's data file for one note ---- */

int shale_sidecar_build_file(const char *note_json, int mode, int image_width, int image_height,
                             const char *author_fallback, const char *output_path)
{
    static const char *const modes[] = {"panorama", "image"};
    if (mode < SHALE_SIDECAR_PANORAMA || mode > SHALE_SIDECAR_IMAGE)
        return fail(SHALE_ERR_ARGUMENT, "unknown sidecar mode %d", mode);
    cJSON *note = cJSON_Parse(note_json);
    if (!cJSON_IsObject(note)) {
        cJSON_Delete(note);
        return fail(SHALE_ERR_FORMAT, "the note is not a JSON object");
    }
    /* The note's own author name, else the fallback. */
    cJSON *author = cJSON_GetObjectItemCaseSensitive(note, "author_name");
    const char *author_name = cJSON_IsString(author) && *author->valuestring ? author->valuestring
                              : author_fallback ? author_fallback : "";
    cJSON *sidecar = cJSON_CreateObject();
    cJSON_AddStringToObject(sidecar, "mode", modes[mode]);
    cJSON_AddNumberToObject(sidecar, "width", image_width);
    cJSON_AddNumberToObject(sidecar, "height", image_height);
    cJSON_AddStringToObject(sidecar, "author", author_name);
    cJSON_AddItemToObject(sidecar, "note", note);
    return write_json(output_path, sidecar);
}
