/*
 * Settings for the Docker layer cache: entry expiry and key prefix, both with defaults.
 */
using Peldera.Infra;

namespace ImageResolver.BusinessLogic.Cache
{
    public interface IDockerCacheConfiguration
    {
        /// <summary>
        /// 7*24*60*60*1000 = 604,800,000, which is one week in milliseconds and fits within the int
        /// range.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 7 * 24 * 60 * 60 * 1000)]
        public int DockerCacheExpirationTime { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "DOCKER_LAYER_DATA_")]
        public string DockerCacheKeyPrefix { get; set; }
    }
}
